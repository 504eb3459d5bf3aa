namespace VisTool
{
	public class CreateRows : RecordSetExpr
	{
		public Expression count;

		public CreateRows(Expression count, Template tpl)
         :base(null,tpl)
		{
			this.count = count;
		}

		public override object Eval(VisComponent context, Template tpl)
		{
         VisEngine.curExprToken = token;

         object o = count.Eval(context, tpl);
			return (int)o;
		}
	}
}
