/*
 * Maps the context to the component at the same index in its row template's bundle, unless it
 * already belongs to that template.
 */
using System;
using System.Linq;

namespace VisTool
{
    public class MainExpr : Expression
    {
		public MainExpr(Token t)
        {
            this.token = t;
        }
		
        public override object Eval(VisComponent context, Template tpl)
        {
            if (context.tpl == context.tpl.RowTpl)
				return context;
			int index = context.Index();
			return context.tpl.RowTpl.RowBundle.Instances[index].cmp;
        }
	}
}
