// Stand-in for the Access OLE DB provider (System.Data.OleDb), which Mono does not implement.
// It holds only the members the engine calls and hands the work to SQLite through
// Mono.Data.Sqlite. "Data Source" in the connection string names the SQLite file; when that file
// is missing and a script of the same name with ".sql" lies beside it, the file is made from the
// script. The Access SQL that the engine builds is turned into SQLite's by AccessSql.ToSqlite.
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public static class OleDbSchemaGuid
	{
		public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
		public static readonly Guid Columns = new Guid("c8b52214-5cf3-11ce-ade5-00aa0044773d");
		public static readonly Guid Primary_Keys = new Guid("c8b5224b-5cf3-11ce-ade5-00aa0044773d");
	}

	public class OleDbConnection : IDisposable
	{
		internal readonly SqliteConnection sqlite;

		public OleDbConnection(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			string file = Path.GetFullPath(builder["Data Source"].ToString().Replace('\\', Path.DirectorySeparatorChar));
			string script = Path.ChangeExtension(file, ".sql");
			bool create = !File.Exists(file) && File.Exists(script);
			sqlite = new SqliteConnection("Data Source=" + file);
			if (create)
			{
				sqlite.Open();
				using (SqliteCommand command = new SqliteCommand(File.ReadAllText(script), sqlite))
					command.ExecuteNonQuery();
				sqlite.Close();
			}
		}

		public void Open() { sqlite.Open(); }
		public void Close() { sqlite.Close(); }
		public void Dispose() { sqlite.Dispose(); }

		/// <summary>
		/// The provider's schema tables, with the columns the engine reads at the provider's
		/// positions: Tables (TABLE_NAME), Columns (COLUMN_NAME, DATA_TYPE as an OleDbType code)
		/// and Primary_Keys (COLUMN_NAME at position 3). restrictions[2] is the table name.
		/// </summary>
		public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
		{
			DataTable result = new DataTable();
			foreach (string name in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME" })
				result.Columns.Add(name);
			if (schema == OleDbSchemaGuid.Tables)
			{
				result.Columns.Add("TABLE_TYPE");
				foreach (DataRow row in Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name").Rows)
					result.Rows.Add(null, null, row[0], "TABLE");
				return result;
			}
			result.Columns.Add("COLUMN_NAME");
			result.Columns.Add(schema == OleDbSchemaGuid.Columns ? "DATA_TYPE" : "ORDINAL", typeof(int));
			string table = restrictions[2].ToString();
			DataTable info = Query("PRAGMA table_info([" + table + "])");
			DataRow[] columns = schema == OleDbSchemaGuid.Columns ? info.Select() : info.Select("pk > 0", "pk");
			foreach (DataRow column in columns)
				result.Rows.Add(null, null, table, column["name"],
					schema == OleDbSchemaGuid.Columns ? (int)TypeOf(column["type"].ToString()) : Convert.ToInt32(column["pk"]));
			return result;
		}

		private DataTable Query(string sql)
		{
			DataTable table = new DataTable();
			using (SqliteCommand command = new SqliteCommand(sql, sqlite))
			using (SqliteDataReader reader = command.ExecuteReader())
				table.Load(reader);
			return table;
		}

		/// <summary>
		/// The OLE DB type of a declared SQLite type. Integers are Access Longs (Int32, see
		/// OleDbDataAdapter.Fill); an INTEGER PRIMARY KEY is numbered by SQLite, as an AutoNumber.
		/// </summary>
		private static OleDbType TypeOf(string declared)
		{
			switch (declared.ToUpperInvariant().Split('(')[0].Trim())
			{
				case "INT": case "INTEGER": case "BIGINT": case "LONG": case "COUNTER": return OleDbType.Integer;
				case "SMALLINT": return OleDbType.SmallInt;
				case "REAL": case "FLOAT": case "DOUBLE": return OleDbType.Double;
				case "CURRENCY": case "MONEY": case "DECIMAL": case "NUMERIC": return OleDbType.Currency;
				case "DATE": case "DATETIME": case "TIME": case "TIMESTAMP": return OleDbType.Date;
				case "BIT": case "BOOL": case "BOOLEAN": case "YESNO": return OleDbType.Boolean;
				case "BLOB": return OleDbType.Binary;
				default: return OleDbType.WChar;
			}
		}
	}

	public class OleDbCommand
	{
		internal readonly SqliteCommand sqlite;
		public readonly OleDbParameterCollection Parameters;

		public OleDbCommand(string sql, OleDbConnection connection)
		{
			sqlite = new SqliteCommand(AccessSql.ToSqlite(sql), connection.sqlite);
			Parameters = new OleDbParameterCollection(sqlite);
		}

		public int ExecuteNonQuery() { return sqlite.ExecuteNonQuery(); }
	}

	/// <summary>Parameters bind by position to the "?" markers, in the order they are added.</summary>
	public class OleDbParameterCollection
	{
		private readonly SqliteCommand command;

		internal OleDbParameterCollection(SqliteCommand command) { this.command = command; }

		public OleDbParameter AddWithValue(string parameterName, object value)
		{
			SqliteParameter parameter = new SqliteParameter { Value = value };
			command.Parameters.Add(parameter);
			return new OleDbParameter(parameter);
		}
	}

	public class OleDbParameter
	{
		private readonly SqliteParameter sqlite;

		internal OleDbParameter(SqliteParameter sqlite) { this.sqlite = sqlite; }

		public OleDbType OleDbType
		{
			set { if (value == OleDbType.Date) sqlite.DbType = DbType.DateTime; }
		}
	}

	public class OleDbDataAdapter
	{
		public OleDbCommand SelectCommand;

		public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
		{
			if (selectCommandText != null)
				SelectCommand = new OleDbCommand(selectCommandText, connection);
		}

		public int Fill(DataSet dataSet) { return Fill(dataSet, "Table"); }

		/// <summary>
		/// A table that the fill creates gets Int32 columns where SQLite gives Int64, as the Access
		/// provider gives a Long; later fills into it convert their values.
		/// </summary>
		public int Fill(DataSet dataSet, string srcTable)
		{
			bool created = !dataSet.Tables.Contains(srcTable);
			int count = new SqliteDataAdapter(SelectCommand.sqlite).Fill(dataSet, srcTable);
			if (!created)
				return count;
			DataTable table = dataSet.Tables[srcTable], copy = table.Clone();
			foreach (DataColumn column in copy.Columns)
				if (column.DataType == typeof(long))
					column.DataType = typeof(int);
			foreach (DataRow row in table.Rows)
				copy.ImportRow(row);
			dataSet.Tables.Remove(table);
			dataSet.Tables.Add(copy);
			return count;
		}
	}

	/// <summary>
	/// Turns the Access forms that the engine emits into SQLite's: "SELECT TOP n" becomes a LIMIT,
	/// [Rel.Field] becomes [Rel].[Field], #MM/dd/yy H:mm:ss# becomes an ISO text date (the form
	/// Mono.Data.Sqlite stores), "text" becomes 'text', and a Like pattern's * and ? become % and _.
	/// </summary>
	public static class AccessSql
	{
		private static readonly Regex top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
		private static readonly Regex token = new Regex(
			@"(?<like>\bLIKE\s+)?(""(?<text>(?:[^""]|"""")*)""|'(?<quoted>(?:[^']|'')*)')|\[(?<name>[^\]]*)\]|#(?<date>[^#\r\n]*)#",
			RegexOptions.IgnoreCase);

		public static string ToSqlite(string sql)
		{
			string limit = "";
			Match m = top.Match(sql);
			if (m.Success)
			{
				limit = " LIMIT " + m.Groups[1].Value;
				sql = "SELECT " + sql.Substring(m.Length);
			}
			sql = token.Replace(sql, Translate);
			if (limit == "")
				return sql;
			sql = sql.TrimEnd();
			return sql.EndsWith(";") ? sql.Substring(0, sql.Length - 1) + limit + ";" : sql + limit;
		}

		private static string Translate(Match m)
		{
			if (m.Groups["name"].Success)
				return "[" + m.Groups["name"].Value.Replace(".", "].[") + "]";
			if (m.Groups["date"].Success)
				return "'" + DateTime.Parse(m.Groups["date"].Value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
			string text = m.Groups["text"].Success ? m.Groups["text"].Value.Replace("\"\"", "\"") : m.Groups["quoted"].Value.Replace("''", "'");
			if (m.Groups["like"].Success)
				text = text.Replace('*', '%').Replace('?', '_');
			return m.Groups["like"].Value + "'" + text.Replace("'", "''") + "'";
		}
	}
}
