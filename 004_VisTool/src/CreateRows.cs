namespace VisTool
{
	public class CreateRows : RecordSetExpr
	{
		public Expression count;

		/// <summary>
		/// The record set name joins form name, clone ID and template name, so form "Orders", clone
		/// 2 and template "Lines" give "Orders_2_Lines" and each clone gets its own table.
		/// </summary>
		public CreateRows(Expression count, Template tpl)
         :base(tpl.FormTpl.Name + "_" + tpl.FormTpl.cloneID.ToString() + "_" + tpl.Name, tpl)
		{
			this.count = count;
		}

		/// <summary>
		/// There is no query: Load gives the empty table of this name createCount new rows.
		/// </summary>
		public override object Eval(VisComponent context, Template tpl)
		{
         object o = count.Eval(context, tpl);
         VisEngine.curExprToken = token;
         if (VisEngine.ExitNow != null)
            return null;
         createCount = context.toPosInt32(o, 0);
         // DataTableCollection.Add throws on a duplicate name, so the table is added only the
         // first time this runs.
         if (!VisEngine.DataMaps[0].DataSet.Tables.Contains(Name))
            VisEngine.DataMaps[0].DataSet.Tables.Add(Name);
			return null;
		}
	}
}
