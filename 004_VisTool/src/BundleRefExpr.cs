/*
 * Evaluates member access on a bundle reference: the inner expression must yield a BundleRef, and
 * the field name, in any letter case, picks its index, its last position, or the bundle itself.
 */
using System;

namespace VisTool
{
    public class BundleRefExpr : Expression
    {
		public readonly string dot;
		public readonly string fieldOrProp;
		public Expression exp;
		
        public BundleRefExpr(Expression e, string dot, string fieldOrProp, Token t)
        {
			this.dot = dot;
			this.fieldOrProp = fieldOrProp;
			this.token = t;
			this.exp = e;
		}
		
        public override object Eval(VisComponent context, Template tpl)
        {
            BundleRef bref = exp.Eval(context, tpl) as BundleRef;
			if (bref==null)
				return null;
			if (fieldOrProp.ToUpper()=="INDEX")
				return bref.index;
			// With three instances LAST gives 2; any other name returns the bundle.
			if (fieldOrProp.ToUpper()=="LAST")
				return bref.bundle.Instances.Count-1;
			return bref.bundle;
		}
	}
}
