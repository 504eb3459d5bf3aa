/*
 * Describes one database column, taking its OleDb type from the schema row's numeric DATA_TYPE
 * through the owning table's map.
 */
using System;
using System.Windows.Forms;
using System.IO.MemoryMappedFiles;
using System.Data;
using System.Data.OleDb;

namespace VisTool
{
	public class Column
	{
		public OleDbType ColumnType;
		public string Name;
		public Table Table;
	
		public string FullName
		{
			get
			{
				return Table.Name + "." + Name;
			}
		}
	
		public Column(string name, Table table, DataRow schema)
		{
			Name = name;
			Table = table;
			int columnType = int.Parse(schema["DATA_TYPE"]?.ToString() ?? "");
			ColumnType = table.map.getOleDb(columnType);
		}

		public String ReadableType
		{
			get
			{
				// WChar is the OleDb type for Unicode text; users see it as String.
				if (ColumnType.ToString() == "WChar")
					return "String";
				else
					return ColumnType.ToString();
			}
		}
	}
}
