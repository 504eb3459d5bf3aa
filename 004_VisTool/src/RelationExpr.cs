/*
 * Builds one step of the FROM join chain. The text built so far is wrapped in parentheses,
 * followed by LEFT or INNER and the relationship's JoinSnippet, for example "( [A] ) INNER " plus
 * the snippet. Any operator other than IJ produces LEFT.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace VisTool
{
	public class RelationExpr : Expression
	{
		public Expression next;
		public Operator Op;
		public Relationship rel;

		public RelationExpr(Expression next, Operator op, Relationship relation, Token t)
		{
		   this.next = next;
		   this.Op = op;
		   rel = relation;
         this.token = t;
		}

		public override object Eval(VisComponent context, Template tpl)
		{
         // The next expression must yield a StringBuilder, as TableExpr, RelationExpr and
         // SQLConcatExpr do; any other result becomes null through the as cast.
         StringBuilder exprJoined = next.Eval(context, tpl) as StringBuilder;

         if (VisEngine.ExitNow != null)
            return "";

         VisEngine.curExprToken = token;

         string strJoin = "( " + exprJoined.ToString().Trim() + " ) ";

         switch (Op)
         {
            case Operator.LJ:
               strJoin += "LEFT "; break;
            case Operator.IJ:
               strJoin += "INNER "; break;
            default:
               strJoin += "LEFT "; break;
         }

         strJoin += rel.JoinSnippet;
         
         return new StringBuilder(strJoin);
		}

      static Regex regexNestedQuery = new Regex(@"AS\s+parent(?<generation>\d+)\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
   }
}
