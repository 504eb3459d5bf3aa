/*
 * Computes the last position for a component or bundle reference, resolving its operand as the
 * index expression does.
 */
using System.Linq;

namespace VisTool
{
	public class LastExpr : Expression
	{
		public Expression leftNode;
		
		public LastExpr(Expression e, Token t)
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
			
			if (leftNode != null)
			{
				leftVal = leftNode.Eval(context, tpl);
				if (VisEngine.ExitNow!=null)
					return 0;
				vcmp = leftVal as VisComponent;
				bref = leftVal as BundleRef;
			}
			
			if (bref != null)
			{
				// For a source bundle, 4 instances give 3 and an empty bundle gives -1.
				if (bref.sourceBundle)
					return bref.bundle.Instances.Count - 1;
				if (bref.bundle.Target == null)
					return -1;
				return bref.bundle.Target.Last();
			}
			// A component whose template has no row bundle yields -1 instead of calling Last.
			if (vcmp == null || vcmp.tpl.RowBundle == null)
				return -1;
			return vcmp.Last();
		}
	}
}
