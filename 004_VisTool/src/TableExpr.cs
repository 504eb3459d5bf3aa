/*
 * Yields the bracketed table name "[Name] " as a StringBuilder, the innermost piece of the FROM
 * chain, with the name taken from the Table object.
 */
using System.Text;
using System.Windows.Forms;

namespace VisTool
{
	public class TableExpr : Expression
	{
		public Table table;
      public string strTableName = "";

		public TableExpr(string tableName, Table tbl)
		{
			   table = tbl;
            strTableName = tbl.Name;
		}

		public override object Eval(VisComponent context, Template tpl)
		{
			return new StringBuilder("[" + strTableName + "] ");
		}
	}
}
