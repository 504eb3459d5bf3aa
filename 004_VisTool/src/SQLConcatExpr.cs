/*
 * Concatenates the text of two expressions into a StringBuilder; a null side adds nothing, and an
 * exit request returns "".
 */
namespace VisTool
{
	public class SQLConcatExpr : Expression
	{
		public Expression eLeft;
		public Expression eRight;

		public SQLConcatExpr(Expression left, Expression right)
		{
			this.eLeft = left;
			this.eRight = right;
		}

		public override object Eval(VisComponent context, Template tpl)
		{
			System.Text.StringBuilder s = new System.Text.StringBuilder();

			object o = eLeft.Eval(context, tpl);
         if (VisEngine.ExitNow != null)
            return "";

			if (o != null)
				s.Append(o.ToString());

			o = eRight.Eval(context, tpl);
         if (VisEngine.ExitNow != null)
            return "";

			if (o != null) 
				s.Append(o.ToString());
 		
			return s;
		}
	}
}
