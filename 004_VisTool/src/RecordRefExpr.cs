/*
 * Wraps the data row of a component, taken from the left expression or else the context, together
 * with a relationship into a RecordRef.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace VisTool
{
	public class RecordRefExpr : Expression
	{
		Expression leftNode;
		Relationship relation;

		public RecordRefExpr(Expression e, Relationship relation, Token t)
		{
			leftNode = e;
			this.relation = relation;
         token = t;
		}

		public override object Eval(VisComponent context, Template tpl)
		{
         // A left-hand result that is not a VisComponent becomes null through the as cast.
         VisComponent cmp = leftNode == null ? context : leftNode.Eval(context,tpl) as VisComponent;

         if (VisEngine.ExitNow != null)
            return null;

         VisEngine.curExprToken = token;

         // A component without a bound row cannot yield a record reference.
         if (cmp.Row == null)
            throw new Exception("There is no data row to access");

         return new RecordRef(cmp.Row, relation);
		}
	}
}
