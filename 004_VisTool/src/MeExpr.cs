/*
 * Evaluates to the current context component, ignoring the template.
 */
namespace VisTool
{
    public class MeExpr : Expression
    {
        public MeExpr(Token t)
        {
            this.token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            return context;
        }
    }
}
