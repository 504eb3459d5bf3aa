/*
 * Provides a fallback: the left value is used unless it is null or its evaluation throws, in which
 * case the right side is evaluated and VisEngine.DefaultCount is incremented.
 */
using System;

namespace VisTool
{
	public class DefaultExpr : Expression
	{
		public readonly Expression eLeft;
		public readonly Expression eRight;
		
		public DefaultExpr(Expression e1, Expression e2, Token t)
		{
			this.eLeft = e1;
			this.eRight = e2;
			this.token = t;
		}
		
		public override object Eval(VisComponent context, Template tpl)
		{
			try
			{
				object val = eLeft.Eval(context, tpl);
				if (VisEngine.ExitNow!=null)
					return null;
				if (val != null) return val;
			}
			catch (Exception)
			{
			}
			VisEngine.DefaultCount++;
			VisEngine.curExprToken = token;
			// Without a right side the fallback yields null.
			if (eRight == null) return null;
			return eRight.Eval(context, tpl);
		}
		public override bool Assign(VisComponent context, Template tpl, object r, out object setValue)
		{
			try
			{
				// Only an exception from the left assignment switches to the right side; a false
				// return is passed on.
				return eLeft.Assign(context, tpl, r, out setValue);
			}
			catch (Exception)
			{
			}
			VisEngine.curExprToken = token;
			return eRight.Assign(context, tpl, r, out setValue);
		}
	}
}
