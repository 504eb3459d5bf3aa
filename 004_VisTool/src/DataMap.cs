/*
 * Loads an OleDb database's tables, columns and primary keys into Table objects and answers
 * lookups on tables, columns and relationships. Setting ConnectionString may point a bare .mdb
 * name at a copy in the application directory, then calls loadSchema. loadSchema opens the
 * connection, builds the schema and tables dictionaries and refills the static PKList, then closes
 * the connection. Table objects later reopen that same connection for their writes. The tables and
 * schema dictionaries ignore case in table names, and SetTableAliasName re-keys a table and its
 * PKList entry together.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;


namespace VisTool
{
	public class DataMap
	{
		private	string _connectionString;
		public DataSet DataSet;
		private Dictionary<string, DataTable> schema;
		private Dictionary<string, Table> tables;
		private OleDbConnection connection;
		private Array typeArray = Enum.GetValues(typeof(OleDbType));
		public Dictionary<string, Dictionary<string, string>> TableRelationDict = new Dictionary<string, Dictionary<string, string>>();

		/// <summary>
		/// The number is cast unchanged, so the provider's DATA_TYPE must use the same numbering as
		/// OleDbType.
		/// </summary>
		public OleDbType getOleDb(int value)
		{
			return (OleDbType)value;
		}

		public string ConnectionString
		{
			get
			{
				return _connectionString;
			}
			set
			{
				_connectionString = value;
				// For "Data Source=sales.mdb", the group holds "sales". If ApplicationDirectory +
				// "sales.mdb" exists, that full path replaces the "sales.mdb" text.
				// ApplicationDirectory is joined with no separator added.
				if (regexMdbName.IsMatch(value))
				{
					string mdbName = regexMdbName.Match(value).Groups["matched"].Value;
					if (!String.IsNullOrEmpty(mdbName) && !File.Exists(mdbName)) // if this isn't an absolute path
					{
						string dataPath = VisEngine.ApplicationDirectory + mdbName + ".mdb";
						if (File.Exists(dataPath))
							_connectionString = _connectionString.Replace(mdbName + ".mdb", dataPath);
					}
				}

				// Every assignment reloads the schema, which opens the database.
				loadSchema();
			}
		}

		/// <summary>
		/// The group takes only letters, digits and underscores, so a Data Source that contains a
		/// directory or spaces does not match and is left as given.
		/// </summary>
		private static Regex regexMdbName =
			new Regex("Data\\s+Source\\s*=\\s*(?<matched>[_\\w\\d]+)\\.mdb",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		public string GetOldTableName(string newTableName)
		{
			if (Tables != null && Tables.ContainsKey(newTableName))
			{
				return Tables[newTableName].OldName;
			}
			return newTableName;
		}


		public Dictionary<string, DataTable> Schema
		{
			get
			{
				return schema;
			}
		}

		public Dictionary<string, Table> Tables
		{
			get
			{
				return tables;
			}
		}

		/// <summary>
		/// Static, so all DataMap instances share it. It maps each table name to one primary key
		/// column name, or to "NoPK" when the table has none.
		/// </summary>
		public static Dictionary<string, string> PKList = new Dictionary<string, string>();

		public void loadSchema()
		{
			// Sets the process working directory, so a relative Data Source resolves against the
			// application directory.
			Directory.SetCurrentDirectory(VisEngine.ApplicationDirectory);
			connection = new OleDbConnection(_connectionString);
			schema = new Dictionary<string, DataTable>(StringComparer.InvariantCultureIgnoreCase);

			// The OLE DB restriction order is catalog, schema, table name, table type; "TABLE"
			// leaves out views and system tables.
			object[] restrictions = new object[] { null, null, null, "TABLE" };
			PKList.Clear();
			connection.Open();
			DataTable tablesSchema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, restrictions);

			foreach (DataRow table in tablesSchema.Rows)
			{
				string tableName = table["TABLE_NAME"]?.ToString() ?? "";

				// The table name goes in third place to restrict the column and key rowsets to
				// this table.
				restrictions = new object[] { null, null, tableName, null };
				DataTable colsSchema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, restrictions);
				DataTable keysSchema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[]{null, null, tableName});
				schema.Add(tableName, colsSchema);
				// addTable reuses a table already in the dictionary, so a reload rebuilds schema
				// but keeps the existing Table objects.
				addTable(tableName, colsSchema, keysSchema);
				if (keysSchema.Rows.Count > 0)
				{
					// Only the first key row is kept; index 3 is COLUMN_NAME in the OLE DB
					// primary-key rowset, so a composite key records just one column here.
					PKList.Add(tableName, keysSchema.Rows[0].ItemArray[3].ToString());
				}
				else if (!PKList.ContainsKey(tableName))
					PKList.Add(tableName, "NoPK");
			}
			connection.Close();
		}

	
		/// <summary>
		/// Does nothing if oldName is unknown. The Table's OldName keeps the database name, so
		/// GetOldTableName can map the alias back. The Schema dictionary keeps its old key.
		/// </summary>
		public void SetTableAliasName(string aliasName, string oldName)
		{
			Table tbl =null;
			if (tables.ContainsKey(oldName))
			{
				tbl = tables[oldName];
				tables.Remove(oldName);
				tables.Add(aliasName, tbl);
				tbl.Name = aliasName;
				if (PKList.ContainsKey(oldName))
				{
					string pkEntry = PKList[oldName];
					PKList.Remove(oldName);
					PKList.Add(aliasName, pkEntry);
				}
			}
		}

		public OleDbConnection Connection
		{
			get
			{
				return connection;
			}
		}

		/// <summary>
		/// Collects every relationship leaving the source table whose target name matches, ignoring
		/// case. Returns an empty list when there is none.
		/// </summary>
		public List<Relationship> GetRelations(string fromTableName, string toTableName)
		{
			List<Relationship> result = new List<Relationship>();

			Table sourceTable = getTable(fromTableName);
			
			if (sourceTable == null)
				return result;


			if (sourceTable.Relationships == null)
				return result;

			foreach (KeyValuePair<string, Relationship> rel in sourceTable.Relationships)
			{
				if (rel.Value.ToTableName.ToUpperInvariant() == toTableName.ToUpperInvariant())
				{
					result.Add(rel.Value);
				}
			}

			return result;
		}
	
		public Relationship GetRelation(string fromTableName, string relationshipName)
		{
			Table sourceTable = getTable(fromTableName);

			if (sourceTable != null)
				return sourceTable.getRelationship(relationshipName);

			return null;
		}

		/// <summary>
		/// Searches every listed source table for relationships with the given name, ignoring case;
		/// one table can add at most one match because its Relationships dictionary is keyed by
		/// name.
		/// </summary>
		public List<Relationship> GetRelations(List<string> fromTableNames, string relName)
		{
			List<Relationship> result = new List<Relationship>();

			foreach (string tableName in fromTableNames)
			{
				Table sourceTable = getTable(tableName);

				foreach (KeyValuePair<string, Relationship> rel in sourceTable.Relationships)
				{
					if (rel.Value.RelationName.ToUpperInvariant() == relName.ToUpperInvariant())
					{
						result.Add(rel.Value);
					}
				}
		
			}
			return result;
		}

		public DataMap()
		{
			DataSet = new DataSet("DataSet");
		}

		/// <summary>
		/// The first table registered under a name stays; a later one with the same name is not
		/// stored.
		/// </summary>
		public void addTable(Table table)
		{
			if (tables == null)
				tables = new Dictionary<string, Table>(StringComparer.InvariantCultureIgnoreCase);
			if (tables.ContainsKey(table.Name))
				table = tables[table.Name];
			else
				tables.Add(table.Name, table);
		}

		/// <summary>
		/// A Table is built from the column and key schema only when the name is new.
		/// </summary>
		public void addTable(string tableName, DataTable tableSchema, DataTable keySchema)
		{
			Table table = null;
			if (tables == null)
				tables = new Dictionary<string, Table>(StringComparer.InvariantCultureIgnoreCase);

			if (tables.ContainsKey(tableName))
				table = tables[tableName];
			else
			{
				table = new Table(tableName, tableSchema, keySchema, this);
				tables.Add(table.Name, table);
			}
		}

		/// <summary>
		/// Lists each table's relationships with their from and to key column names, for
		/// inspection.
		/// </summary>
		public string Print()
		{
			StringBuilder cString = new StringBuilder();
			cString.AppendLine("Database connection:" + this.ConnectionString);
			if (tables != null)
			{
				foreach (Table table in tables.Values)
				{
					cString.Append(Environment.NewLine + Environment.NewLine + "Table" + table.Name + " has the following relationships: " + Environment.NewLine);
					foreach (Relationship rel in table.Relationships.Values)
					{
						cString.Append("Relationship Name" + rel.RelationName + Environment.NewLine);
						foreach (Column c in rel.FromKeys)
							cString.Append("From keys" + c.Name + Environment.NewLine);
						foreach (Column c in rel.ToKeys)
							cString.Append("To keys" + c.Name + Environment.NewLine);
					}
				}
			}

			return cString.ToString();
		}

		/// <summary>
		/// Turns a missing table into an exception that names the table; an unknown relationship
		/// gives null.
		/// </summary>
		public Relationship getRelationship(string relationshipName, string tableName)
		{
			Table table = null;
			try
			{
				table = tables[tableName];
			}
			catch (KeyNotFoundException)
			{
				throw(new Exception("Table \"" + tableName + "\" doesn't exist in the map"));

			}
			return table.getRelationship(relationshipName);
		}

		/// <summary>
		/// The map's own table registered under table.Name is used, not necessarily the instance
		/// passed in.
		/// </summary>
		public Relationship getRelationship(string relationshipName, Table table)
		{
			try
			{
				table = tables[table.Name];
			}
			catch (KeyNotFoundException)
			{
				throw(new Exception("Table \"" + table.Name + "\" doesn't exist in the map"));
			}
     
			return table.getRelationship(relationshipName);
		}  
	
		/// <summary>
		/// Throws instead of returning null, both before any table exists and for an unknown name.
		/// </summary>
		public Table getTable(string tableName)
		{
			if (tables == null)
				throw(new Exception("No table has been defined"));

			try
			{
				return tables[tableName];
			}
			catch (KeyNotFoundException)
			{
				throw(new Exception("Table " + tableName + " doesn't exist in the map"));
			}
			
		}

		/// <summary>
		/// Table and column names are matched ignoring case, following both dictionaries'
		/// comparers.
		/// </summary>
		public bool FieldExists(string tableName, string columnName)
		{
			if (tables != null)
				if (tables.ContainsKey(tableName))
					if (tables[tableName].Columns != null && tables[tableName].Columns.ContainsKey(columnName))
						return true;
			return false;
		}      

		public bool FieldExists(string tableName, Column column)
		{
			return FieldExists(tableName, column.Name);
		}

		public bool FieldExists(Table table, Column column)
		{
			return FieldExists(table.Name, column.Name);
		}

		public bool TableExists(string tableName)
		{
			if (tables != null)
				return tables.ContainsKey(tableName);
			return false;
		}

		public bool TableExists(Table table)
		{
			return TableExists(table.Name);
		}

		/// <summary>
		/// Returns null, not an empty list, before any table has been added.
		/// </summary>
		public List<string> getTableNames()
		{
			if (tables != null)
				return tables.Keys.ToList();
			return null;
		}

		/// <summary>
		/// The returned dictionary uses the default comparer, so unlike tables its keys are
		/// case-sensitive.
		/// </summary>
		public Dictionary<string, List<string>> getColumnNames()
		{
			Dictionary<string, List<string>> columnNames = null;
			if (tables != null)
			{
				columnNames = new Dictionary<string, List<string>>();
				foreach (Table table in tables.Values)
					if (table.getColumns() != null)
						columnNames.Add(table.Name, table.getColumns());
			}

			return columnNames;
		}

		/// <summary>
		/// Names not in the map are skipped rather than counted or reported.
		/// </summary>
		public int getRelationshipCount(List<string> tableNames, string relationshipName)
		{
			int count = 0;
			foreach (string tableName in tableNames)
			{
				if (tables.ContainsKey(tableName))
					if (tables[tableName].relationshipExists(relationshipName))
						count++;
			}
			return count;
		}
		
		/// <summary>
		/// Tables are tried in list order, so the first listed table that has the relationship
		/// wins.
		/// </summary>
		public Relationship getFirstRelationship(List<string> tableNames, string relationshipName)
		{
			foreach (string tableName in tableNames)
			{
				if (tables.ContainsKey(tableName))
				{
					Table aTable = tables[tableName];
					if (aTable.relationshipExists(relationshipName))
						return aTable.getRelationship(relationshipName);
				}
			}
			return null;
		}
	}

}
