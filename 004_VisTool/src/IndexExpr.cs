/*
 * Computes an index for a component or bundle reference, starting from the context and
 * VisEngine.leftBundleRef.
 */
using System;
using System.Linq;

namespace VisTool
{
    public class IndexExpr : Expression
    {
		public Expression leftNode;
		
        public IndexExpr(Expression e, Token t)
        {
            this.leftNode = e;
            this.token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curExprToken = token;
			
			VisComponent vcmp = context;
			BundleRef bref = null;
			object leftVal = context;
			if (VisEngine.leftBundleRef != null)
				bref = VisEngine.leftBundleRef;
			
			// A left operand replaces both the context and any leftBundleRef, even when it
			// evaluates to neither kind.
			if (leftNode != null)
			{
				leftVal = leftNode.Eval(context, tpl);
				if (VisEngine.ExitNow!=null)
					return 0;
				vcmp = leftVal as VisComponent;
				bref = leftVal as BundleRef;
			}
			
			// A source bundle reference returns its stored index; otherwise the target component
			// gives it, or -1 without a target.
			if (bref != null) 
			{
				if (bref.sourceBundle)
					return bref.index;
				if (bref.bundle.Target == null)
					return -1;
				return bref.bundle.Target.Index();
			}
			if (vcmp == null)
				return -1;
			return vcmp.Index();
		}
    }
}
