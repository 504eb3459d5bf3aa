// Stand-in for the Access OLE DB provider (System.Data.OleDb), which Mono does not implement.
// It holds only the members the engine calls and hands the work to SQLite through
// Mono.Data.Sqlite. "Data Source" in the connection string names the SQLite file; when that file
// is missing and a script of the same name with ".sql" lies beside it, the file is made from the
// script. The Access SQL that the engine builds is turned into SQLite's by AccessSql.ToSqlite.
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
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

		static OleDbConnection()
		{
			foreach (Type aggregate in new[] { typeof(First), typeof(Var), typeof(VarP), typeof(StDev), typeof(StDevP) })
				SqliteFunction.RegisterFunction(aggregate);
		}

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
		private static readonly Regex dateAggregate = new Regex(@"\b(?:Max|Min|First)\((?<arg>[^()]*)\) AS (?<alias>\w+)", RegexOptions.IgnoreCase);
		private static readonly Regex from = new Regex(@"\sFROM\s(.*?)(?:\s(?:WHERE|GROUP\s+BY|ORDER\s+BY|LIMIT)\s.*)?;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		public OleDbCommand SelectCommand;

		public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
		{
			if (selectCommandText != null)
				SelectCommand = new OleDbCommand(selectCommandText, connection);
		}

		public int Fill(DataSet dataSet) { return Fill(dataSet, "Table"); }

		/// <summary>
		/// A table that the fill creates gets Int32 columns where SQLite gives Int64, as the Access
		/// provider gives a Long, and DateTime columns for the Max, Min and First of a date column,
		/// which SQLite gives as the stored text; later fills into it convert their values.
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
			foreach (string alias in DateAggregates())
				copy.Columns[alias].DataType = typeof(DateTime);
			foreach (DataRow row in table.Rows)
				copy.ImportRow(row);
			dataSet.Tables.Remove(table);
			dataSet.Tables.Add(copy);
			return count;
		}

		/// <summary>
		/// The aliases of the select list's "Max(x) AS alias", "Min(..." and "First(..." whose x is
		/// a date column: SQLite types x when x is the select list over the same tables.
		/// </summary>
		private string[] DateAggregates()
		{
			string sql = SelectCommand.sqlite.CommandText;
			Match[] aggregates = dateAggregate.Matches(sql).Cast<Match>().ToArray();
			if (aggregates.Length == 0)
				return new string[0];
			DataTable types = new DataTable();
			new SqliteDataAdapter("SELECT " + string.Join(", ", aggregates.Select(a => a.Groups["arg"].Value)) + " FROM " +
				from.Match(sql).Groups[1].Value + " LIMIT 0", SelectCommand.sqlite.Connection).Fill(types);
			return aggregates.Where((a, i) => types.Columns[i].DataType == typeof(DateTime)).Select(a => a.Groups["alias"].Value).ToArray();
		}
	}

	/// <summary>
	/// Turns the Access forms that the engine emits into SQLite's: "SELECT TOP n" becomes a LIMIT,
	/// [Rel.Field] becomes [Rel].[Field], IsNull(x) becomes ((x) IS NULL), #MM/dd/yy H:mm:ss#
	/// (day first where month first is no date) becomes an ISO text date (the form Mono.Data.Sqlite
	/// stores), "text" becomes 'text', and a Like pattern's * and ? become % and _. A column that
	/// two tables of the select list share is named after its table or alias ("Dept.Name"), as
	/// Access names it, where SQLite names both "Name".
	/// </summary>
	public static class AccessSql
	{
		private static readonly Regex top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
		private static readonly Regex isNull = new Regex(@"\bIsNull\s*\((?<arg>(?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!)))\)", RegexOptions.IgnoreCase);
		private static readonly Regex selectList = new Regex(@"^(\s*SELECT\s+)(.*?)(\s+FROM\s.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex column = new Regex(@"^\s*\[?(\w+)\]?\.\[?(\w+)\]?\s*$");
		private static readonly CultureInfo dayFirst = CultureInfo.GetCultureInfo("en-GB");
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
			sql = NameShared(token.Replace(isNull.Replace(sql, "((${arg}) IS NULL)"), Translate));
			if (limit == "")
				return sql;
			sql = sql.TrimEnd();
			return sql.EndsWith(";") ? sql.Substring(0, sql.Length - 1) + limit + ";" : sql + limit;
		}

		/// <summary>Gives each plain Table.Field of the select list whose field name another shares an alias "Table.Field".</summary>
		private static string NameShared(string sql)
		{
			Match m = selectList.Match(sql);
			if (!m.Success)
				return sql;
			string[] items = Regex.Split(m.Groups[2].Value, @",(?![^(]*\))");
			Match[] columns = items.Select(item => column.Match(item)).ToArray();
			for (int i = 0; i < items.Length; i++)
				if (columns[i].Success && columns.Count(c => c.Success && string.Equals(c.Groups[2].Value, columns[i].Groups[2].Value, StringComparison.OrdinalIgnoreCase)) > 1)
					items[i] += " AS [" + columns[i].Groups[1].Value + "." + columns[i].Groups[2].Value + "]";
			return m.Groups[1].Value + string.Join(",", items) + m.Groups[3].Value;
		}

		private static string Translate(Match m)
		{
			if (m.Groups["name"].Success)
				return "[" + m.Groups["name"].Value.Replace(".", "].[") + "]";
			if (m.Groups["date"].Success)
			{
				DateTime date;
				if (!DateTime.TryParse(m.Groups["date"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
					date = DateTime.Parse(m.Groups["date"].Value, dayFirst);
				return "'" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
			}
			string text = m.Groups["text"].Success ? m.Groups["text"].Value.Replace("\"\"", "\"") : m.Groups["quoted"].Value.Replace("''", "'");
			if (m.Groups["like"].Success)
				text = text.Replace('*', '%').Replace('?', '_');
			return m.Groups["like"].Value + "'" + text.Replace("'", "''") + "'";
		}
	}

	/// <summary>Access's First aggregate, which SQLite lacks: the first value of the group.</summary>
	[SqliteFunction(Name = "First", Arguments = 1, FuncType = FunctionType.Aggregate)]
	public class First : SqliteFunction
	{
		public override void Step(object[] args, int stepNumber, ref object contextData)
		{
			if (stepNumber == 1) contextData = args[0];
		}

		public override object Final(object contextData) { return contextData; }
	}

	/// <summary>
	/// Access's Var, VarP, StDev and StDevP aggregates, which SQLite lacks: the sample or
	/// population variance of the group's non-Null values, or its square root; Null when there are
	/// too few values.
	/// </summary>
	public abstract class Spread : SqliteFunction
	{
		protected abstract bool Population { get; }
		protected abstract bool Root { get; }

		public override void Step(object[] args, int stepNumber, ref object contextData)
		{
			double[] sums = contextData as double[] ?? new double[3];
			if (args[0] != null && args[0] != DBNull.Value)
			{
				double x = Convert.ToDouble(args[0], CultureInfo.InvariantCulture);
				sums[0]++; sums[1] += x; sums[2] += x * x;
			}
			contextData = sums;
		}

		public override object Final(object contextData)
		{
			double[] sums = contextData as double[];
			double n = sums == null ? 0 : sums[0];
			if (n < (Population ? 1 : 2)) return DBNull.Value;
			double variance = Math.Max(0, (sums[2] - sums[1] * sums[1] / n) / (Population ? n : n - 1));
			return Root ? Math.Sqrt(variance) : variance;
		}
	}

	[SqliteFunction(Name = "Var", Arguments = 1, FuncType = FunctionType.Aggregate)]
	public class Var : Spread { protected override bool Population { get { return false; } } protected override bool Root { get { return false; } } }

	[SqliteFunction(Name = "VarP", Arguments = 1, FuncType = FunctionType.Aggregate)]
	public class VarP : Spread { protected override bool Population { get { return true; } } protected override bool Root { get { return false; } } }

	[SqliteFunction(Name = "StDev", Arguments = 1, FuncType = FunctionType.Aggregate)]
	public class StDev : Spread { protected override bool Population { get { return false; } } protected override bool Root { get { return true; } } }

	[SqliteFunction(Name = "StDevP", Arguments = 1, FuncType = FunctionType.Aggregate)]
	public class StDevP : Spread { protected override bool Population { get { return true; } } protected override bool Root { get { return true; } } }
}
