/*
 * Evaluates a list of argument expressions in order into an object array, returning null as soon
 * as VisEngine.ExitNow is set.
 */
using System.Collections.Generic;

namespace VisTool
{
	public class ParamArrayExpr : Expression
	{
		public Expression[] exprArray;

		public ParamArrayExpr(List<Expression> nodes, Token t)
		{
			// The list is copied into an array of the same length, so later changes to the list do
			// not alter the arguments.
			exprArray = new Expression[nodes.Count];
			for (int i = 0; i < exprArray.Length; i++)
				exprArray[i] = nodes[i];
        
        this.token = t;
		}

      public override object Eval(VisComponent context, Template tpl)
		{
			object[] oa = new object[exprArray.Length];
			for (int i = 0; i < oa.Length; i++)
			{
				oa[i] = exprArray[i].Eval(context, tpl);
				if (VisEngine.ExitNow != null)
					return null;

         }
			return oa;
		}

	}
}
