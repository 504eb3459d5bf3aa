/*
 * Evaluates a conditional: the condition is evaluated first and converted to bool, then only the
 * chosen branch is evaluated or assigned to. Both Eval and Assign stop when VisEngine.ExitNow is
 * set after the condition, and record this node's token as the current expression before
 * converting.
 */
using System;

namespace VisTool
{
	public class CondExpr : Expression
	{
		public Expression condition;
		public Expression expTrue;
		public Expression expFalse;
		
		public CondExpr(Expression econdition, Expression etrue, Expression efalse, Token t)
		{
			this.condition = econdition;
			this.expTrue = etrue;
			this.expFalse = efalse;
			this.token = t;
		}
		
		public override object Eval(VisComponent context, Template tpl)
		{
			bool cond = false;
			object conditionVal = condition.Eval(context, tpl);
			if (VisEngine.ExitNow!=null)
				return null;
			
			VisEngine.curExprToken = token;
			// Convert.ToBoolean gives false for null and throws for a string other than true or
			// false.
			cond = Convert.ToBoolean(conditionVal);
			if (cond)
				return expTrue.Eval(context, tpl);
			return expFalse.Eval(context, tpl);
		}
		
		/// <summary>
		/// The assignment target is whichever branch the condition selects; setValue stays null on
		/// early exit.
		/// </summary>
		public override bool Assign(VisComponent context, Template tpl, object r, out object setValue)
		{
			bool cond = false;
			// As in Eval, a paused condition stops here.
			object conditionVal = condition.Eval(context, tpl);
			setValue = null;
			if (VisEngine.ExitNow!=null)
				return false;
			VisEngine.curExprToken = token;
			cond = Convert.ToBoolean(conditionVal);
			
			if (cond)
				return expTrue.Assign(context, tpl, r, out setValue);
			
			return expFalse.Assign(context, tpl, r, out setValue);
		}
	}
}
