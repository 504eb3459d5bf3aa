/*
 * Evaluates to the form that the current component's Form method returns.
 */
namespace VisTool
{
	public class FrmCtrlExpr : Expression
    {
        public FrmCtrlExpr(Token t)
        {
            this.token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            return context.Form();
        }
    }
}
