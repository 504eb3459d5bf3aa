/*
 * Returns the template name of the component obtained from the left operand, or else of the
 * template passed in.
 */
namespace VisTool
{
    public class NameExpr : Expression
    {
		public Expression leftNode;
		
        public NameExpr(Expression e, Token t)
        {
            this.leftNode = e;
            this.token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curExprToken = token;
			if (leftNode != null)
			{
				VisComponent cmp = VisComponent.GetComp(leftNode.Eval(context, tpl));
				// Null results on exit or when no component can be obtained.
				if (VisEngine.ExitNow != null || cmp == null) return null;
				return cmp.tpl.Name;
			}
            return tpl.Name;
        }
	}
}
