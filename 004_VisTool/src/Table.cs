/*
 * Represents one database table: its columns and primary key columns read from schema rows, its
 * outgoing relationships, and SQL that writes DataRow changes back over the map's shared OleDb
 * connection. Deletes take two steps: PrepareDeleteCommand queues a parameterized DELETE with its
 * key values, and FireDeleteCommands runs the queue and clears it. FireUpdateCommand and
 * FireInsertCommand run at once and match row columns to the template's RowsExpr fields by
 * position. Each write opens and closes the connection itself. Failures are logged and rethrown as
 * LoggedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Text;

namespace VisTool
{
	public class Table
	{
		public string Name;
		/// <summary>
		/// Name read from the database; Name itself can later be replaced by an alias.
		/// </summary>
		public string OldName;
		public DataMap map;
		/// <summary>
		/// Parallel to deleteParameters: entry i there holds the ? values for command i here.
		/// </summary>
		public List<string> DeleteCommands = new List<string>();
		private List<object[]> deleteParameters = new List<object[]>();

		public Dictionary<string, Relationship> Relationships = new Dictionary<string, Relationship>(StringComparer.InvariantCultureIgnoreCase);
		public Dictionary<string, Column> Columns = new Dictionary<string, Column>(StringComparer.InvariantCultureIgnoreCase);
		public Dictionary<string, Column> Keys = new Dictionary<string, Column>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Key columns as Fields prefixed with the table name, in key-schema row order.
		/// </summary>
		public List<Field> KeyList = new List<Field>();

		public Table(string name, DataTable schema, DataTable keySchema, DataMap map)
		{
			Name = name;
			OldName = name;
			this.map = map;

			foreach (DataRow row in schema.Rows)
			{
				string colName = row["COLUMN_NAME"]?.ToString() ?? "";

				Column column = new Column(colName, this, row);
				Columns.Add(column.Name, column);
			}
			foreach (DataRow row in keySchema.Rows)
			{
				string colName = row["COLUMN_NAME"]?.ToString() ?? "";
				// Key columns are taken from the columns already loaded above, so the column
				// schema must be read first.
				Column column = getColumn(colName);

				Keys.Add(column.Name, column);
				KeyList.Add(new Field { prefix = Name, tableName = Name, fieldName = column.Name });

			}
		}

		/// <summary>
		/// The first relationship registered under a name stays; a duplicate name leaves the
		/// dictionary unchanged.
		/// </summary>
		public void addRelationship(Relationship relationship)
		{
			if (Relationships.ContainsKey(relationship.RelationName))
				relationship = Relationships[relationship.RelationName];
			else
			{
				Relationships.Add(relationship.RelationName, relationship);
				relationship.FromTable = this;
			}
		}

		public Relationship getRelationship(string relationshipName)
		{
			if (Relationships != null)
				if (Relationships.ContainsKey(relationshipName))
					return Relationships[relationshipName];
			return null;
		}

		public Column getColumn(string columnName)
		{
			if (Columns != null)
				if (Columns.ContainsKey(columnName))
					return Columns[columnName];

			return null;
		}

		public Column getColumn(Column column)
		{
			return getColumn(column.Name);
		}

		public List<string> getColumns()
		{
			if (Columns != null)
				return Columns.Keys.ToList();
			else
				return null;
		}

		public int RelationshipCount()
		{
			if (Relationships != null)
				return Relationships.Count;
			return 0;
		}

		/// <summary>
		/// True whenever the dictionary exists, which the field initializer makes so even with no
		/// relationship added.
		/// </summary>
		public bool hasRelationships()
		{
			return Relationships != null;
		}

		public bool relationshipExists(string relationshipName)
		{
			if (Relationships != null)
				return Relationships.ContainsKey(relationshipName);
			return false;
		}

		/// <summary>
		/// OleDb binds ? placeholders by position, so the "?" name does not matter and values must
		/// be added in SQL text order. DateTime values are bound as Date instead of the type
		/// AddWithValue infers.
		/// </summary>
		private static void AddParameter(OleDbCommand command, object value)
		{
			OleDbParameter parameter = command.Parameters.AddWithValue("?", value);
			if (value is DateTime)
				parameter.OleDbType = OleDbType.Date;
		}

		/// <summary>
		/// Commands run in queue order, each executed on its own, so those run before a failure
		/// stay in effect. The queue is cleared on success and on failure alike. A command with no
		/// matching parameter entry runs with no parameters.
		/// </summary>
		public void FireDeleteCommands(Template tpl)
		{
			map.Connection.Open();
			try
			{
				int commandIndex = 0;
				foreach (string deleteCMD in DeleteCommands)
				{
					OleDbCommand command = new OleDbCommand(deleteCMD, map.Connection);
					if (commandIndex < deleteParameters.Count)
						foreach (object value in deleteParameters[commandIndex])
							AddParameter(command, value);
					command.ExecuteNonQuery();
					commandIndex++;
				}
				map.Connection.Close();
				DeleteCommands.Clear();
				deleteParameters.Clear();
			}
			catch (Exception e)
			{
				ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp, "DeleteRow: " + e.Message, null, 0);
				map.Connection.Close();
				DeleteCommands.Clear();
				deleteParameters.Clear();
				throw new LoggedException();
			}
		}

		/// <summary>
		/// An Added row is not yet in the database, so nothing is queued for it. The method returns
		/// null both when a command is queued and when it is skipped; only a null key column gives
		/// a message. Example with keys OrderID and LineNo: "DELETE FROM Orders  WHERE OrderID=?
		/// AND LineNo=?" with two values.
		/// </summary>
		public string PrepareDeleteCommand(DataRow row, Template tpl)
		{
			if (row.RowState == DataRowState.Added)
				return null;
			if (row != null && Keys != null && Keys.Count > 0)
			{
				string deleteCMD;
				deleteCMD = "DELETE FROM " + Name + " ";
				string whereClause = " WHERE ";
				List<object> parameters = new List<object>();
				int i = 0;
				foreach (KeyValuePair<string, Column> keyPair in Keys)
				{
					Column column = keyPair.Value;
					if (column == null)
						return "Cannot be deleted because the row has no primary key.";
					// The row is found by its key as read, also when the key was edited since.
					string columnValue = row[keyPair.Key, DataRowVersion.Original].ToString();
					// An empty original key value queues nothing, even if earlier keys were
					// already added to the clause.
					if (string.IsNullOrEmpty(columnValue))
						return null;
					whereClause += column.Name + "=?";
					parameters.Add(row[keyPair.Key, DataRowVersion.Original]);
					if (i < Keys.Count - 1)
						whereClause += " AND ";
					i++;
				}
				deleteCMD += whereClause;
				DeleteCommands.Add(deleteCMD);
				deleteParameters.Add(parameters.ToArray());
			}
			return null;
		}

		// prefix is the table name on which the update is done
		public void FireUpdateCommand(DataRow row, Template tpl, string prefix)
		{
			// The row's column at index i is taken to be RowsExpr field i. Only fields whose
			// prefix equals the given prefix, ignoring case, are used.
			if (row != null && Keys != null && Keys.Count > 0)
			{
				string query = "UPDATE " + Name + "  SET ";
				string whereClause = " WHERE ";
				List<object> setValues = new List<object>();
				List<object> whereValues = new List<object>();
				bool modified = false;
				int keyCount = 0;
				int fieldIndex = 0;
				while(fieldIndex < tpl.RowTpl.RowsExpr.fields.Count)
				{
					Field field = tpl.RowTpl.RowsExpr.fields[fieldIndex];
					if (field.prefix.ToUpper() == prefix.ToUpper())
					{
						if (Keys.ContainsKey(field.fieldName))
						{
							// A key that is DBNull adds no condition and is not checked for
							// change, so it later fails the key count test.
							if(row[fieldIndex] is DBNull)
							{
								fieldIndex++;
								continue;
							}

							if(keyCount > 0)
								whereClause += " AND ";
							whereClause += field.fieldName + "=?";
							// The row is found by its key as read, so an edited key goes into SET below.
							whereValues.Add(row[fieldIndex, DataRowVersion.Original]);
							keyCount++;
						}
						{
							// Every field with the prefix, keys included, goes into SET when its
							// current value differs from the original. Boxed Equals treats DBNull
							// against DBNull as equal.
							if (!row[fieldIndex].Equals(row[fieldIndex, DataRowVersion.Original]))
							{
								query += field.fieldName + "= ?, ";
								setValues.Add(row[fieldIndex]);
								modified = true;
							}
						}
					}
					fieldIndex++;
				}
				// Nothing is sent when no field changed.
				if (modified)
				{
					try
					{
						// Every key column must have contributed a non-null WHERE condition.
						if (keyCount != Keys.Count)
							throw new Exception(Keys.Count.ToString() + " primary key fields are needed. Only " + keyCount.ToString() + " are available");
						// Drops the trailing ", ": "UPDATE Orders  SET Qty= ?, " becomes "UPDATE
						// Orders  SET Qty= ?", then " WHERE OrderID=?" is added.
						query = query.Substring(0, query.Length - 2);
						query += whereClause;
						map.Connection.Open();
						OleDbCommand command = new OleDbCommand(query, map.Connection);
						// SET values go before WHERE values, matching the order of the
						// placeholders.
						foreach (object value in setValues)
							AddParameter(command, value);
						foreach (object value in whereValues)
							AddParameter(command, value);
						command.ExecuteNonQuery();
						map.Connection.Close();
					}
					catch (Exception e)
					{
						ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp,"Update row: " + e.Message, null, 0);
						map.Connection.Close();
						throw new LoggedException();
					}
				}
			}
		}

		/// <summary>
		/// Uses fields of RowsExpr's primaryTable rather than Name. DBNull fields are left out, so
		/// the database fills them.
		/// </summary>
		public void FireInsertCommand(DataRow row, Template tpl)
		{
			if (row != null)
			{
				if (!(row.RowState == DataRowState.Added))
					return;

				string query = "INSERT INTO " + Name + "  (";
				string valuesClause = "";
				List<object> values = new List<object>();
				bool modified = false;
				bool hasKeyFields = false;
				for (int fieldIndex = 0; fieldIndex < tpl.RowTpl.RowsExpr.fields.Count; fieldIndex++)
				{
					Field field = tpl.RowTpl.RowsExpr.fields[fieldIndex];
					if (field.prefix.ToUpper() == tpl.RowTpl.RowsExpr.primaryTable.ToUpper())
					{
						Column column = getColumn(field.fieldName);
						if (row[fieldIndex] is DBNull)
						{
							if (Keys.ContainsKey(field.fieldName))
								hasKeyFields = true;
							continue;
						}
						modified = true;
						query += " " + column.Name + ",";
						valuesClause += " ?, ";
						values.Add(row[fieldIndex]);
					}
				}
				if (modified)
				{
					// Drops the last comma and the last ", ". Fields A and B give "INSERT INTO T
					// ( A, B)  VALUES ( ?,  ? )".
					query = query.Substring(0, query.Length - 1);
					valuesClause = valuesClause.Substring(0, valuesClause.Length - 2);
					query += ")  VALUES (" + valuesClause + " )";
					try
					{
						map.Connection.Open();
						OleDbCommand command = new OleDbCommand(query, map.Connection);
						foreach (object value in values)
							AddParameter(command, value);
						command.ExecuteNonQuery();
						map.Connection.Close();
					}
					catch (Exception e)
					{
						ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp,"CreateRow: " + e.Message, null, 0);
						map.Connection.Close();
						throw new LoggedException();
					}
					// Runs only when some key field was left DBNull in the insert.
					if (hasKeyFields)
					{ 
						// install the newly generated key 
						StringBuilder querySelect = new StringBuilder("SELECT TOP 1 ");
						bool first = true;
						StringBuilder whereClause = new StringBuilder(" FROM " + tpl.RowTpl.RowsExpr.primaryTable + " WHERE ");
						bool firstWhere = true;
						StringBuilder orderClause = new StringBuilder(" ORDER BY ");
						bool firstOrder = true;
						List<int> unsetFields = new List<int>();
						List<object> whereValues = new List<object>();
						// DBNull fields become selected columns and their row indexes are
						// remembered. Null keys also sort descending, so TOP 1 takes the highest
						// key. Fields that were set become WHERE conditions. Example: ID null,
						// Name "A", Created null gives "SELECT TOP 1 ID, Created FROM T WHERE
						// Name=? ORDER BY ID DESC".
						for (int i = 0; i < tpl.RowTpl.RowsExpr.fields.Count; i++)
						{
							Field field = tpl.RowTpl.RowsExpr.fields[i];
							if (field.prefix.ToUpper() == tpl.RowTpl.RowsExpr.primaryTable.ToUpper())
							{
								Column column = getColumn(field.fieldName);
								if (row[i] is DBNull)
								{
									if (first) first = false; else querySelect.Append(", ");
									querySelect.Append(field.fieldName);
									unsetFields.Add(i);
									if (Keys.ContainsKey(field.fieldName))
									{
										if (firstOrder) firstOrder = false; else orderClause.Append(", ");
										orderClause.Append(column.Name + " DESC");
									}
								}
								else
								{
									if (firstWhere) firstWhere = false; else whereClause.Append(" AND ");
									whereClause.Append(field.fieldName + "=?");
									whereValues.Add(row[i]);
								}
							}
						}
						querySelect.Append(whereClause.ToString());
						querySelect.Append(orderClause.ToString());
						// Reads through this table's own DataMap, the one the insert went to.
						OleDbDataAdapter adapter = new OleDbDataAdapter(null as string, map.Connection);
						DataSet ds = new DataSet();
						adapter.SelectCommand = new OleDbCommand(querySelect.ToString(), map.Connection);
						foreach (object value in whereValues)
							AddParameter(adapter.SelectCommand, value);
						adapter.Fill(ds);
						var newkeys = ds.Tables[0].Rows[0].ItemArray;
						// Column i of the result matches unsetFields[i] because both follow the
						// field order; a DBNull result leaves that row column unchanged.
						for (int i = 0; i < newkeys.Length; i++)
							if (!(newkeys[i] is DBNull))
								row[unsetFields[i]] = newkeys[i];
					}
				}
			}
		}
	}
}
