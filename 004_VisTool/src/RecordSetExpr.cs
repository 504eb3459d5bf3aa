/*
 * Builds, runs and holds the result of the SQL query behind a row template. Join describes one
 * table in the FROM chain: its prefix qualifies column names as prefix.field, and it carries a
 * relationship and a left-join flag. RecordSetExpr collects select fields, aggregate expressions,
 * joins and clause expressions through AddField, AddKeyFields and AddAggregateField. Its Eval
 * turns them into a SELECT string. Load runs that string through an OleDbDataAdapter into the
 * table called Name in the first data map's DataSet, then appends createCount blank rows.
 * HasPrefix, HasField, HasRelation and FieldPrefix look up joins and fields by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using Dc = System.Collections;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Cd = System.ComponentModel;
using OleDb = System.Data.OleDb;



namespace VisTool
{
	public class Join
	{
		public string prefix;
		public Table table;
		public Relationship relation;
		public bool leftJoin;

		public Join(string prefix, Table table, Relationship relation, bool leftJoin)
		{
				this.prefix = prefix;
				this.table = table;
				this.relation = relation;
				this.leftJoin = leftJoin;
		}
	}

	public class RecordSetExpr : Expression
	{
		/// <summary>
		/// This is used as the tableName of every key field that AddKeyFields adds.
		/// </summary>
		public string primaryTable = null;
		public string lastTable = null;
		public List<Field> fields = new List<Field>(); // these are for the Select part of the query

      public List<Expression> aggregateFields = new List<Expression>();
      	public string Name;
		public DataTable RecordSet;
		public Template tpl;
		public List<Join> joinList = new List<Join>(10);

      public Expression JoinChain;
      public List<Expression> exprGroupby = new List<Expression>(10);
      public Expression exprWhere;
      public Expression exprOrderby;
      public Expression exprHaving;
      public Expression exprTop;
		public string strTop;

      public Expression exprCreate;
		/// <summary>
		/// This is the number of blank rows that Load appends after the query; Eval sets it from
		/// exprCreate, and CreateRows sets it without any query.
		/// </summary>
		public int createCount = 0;

      OleDb.OleDbDataAdapter adapter;
      DataSet dataSet;

		public RecordSetExpr(string name, Template tpl)
		{
			// The adapter is created without command text; Load gives it a new SelectCommand for
			// each query.
			adapter = new OleDb.OleDbDataAdapter(null as string, VisEngine.DataMaps[0].Connection);
			Name = name;
			dataSet = VisEngine.DataMaps[0].DataSet;
         this.tpl = tpl;
		}

		/// <summary>
		/// With no GROUP BY this returns false. Otherwise it returns true unless a FieldExpr
		/// group-by entry has the same name and prefix, compared case-insensitively: field "C.NAME"
		/// against group-by entry c.Name returns false.
		/// </summary>
		public bool NeedsGroupBy(Field field)
		{
			if (exprGroupby.Count == 0)
				return false;
			for (int i = 0; i < exprGroupby.Count; i++)
			{
				FieldExpr ex = exprGroupby[i] as FieldExpr;
				if (ex != null && ex.fieldName.ToUpper() == field.fieldName.ToUpper() && ex.join.prefix.ToUpper() == field.prefix.ToUpper())
					return false;
			}
			return true;
		}

		public override object Eval(VisComponent context, Template tpl)
		{
			StringBuilder s = new StringBuilder(250);
			s.Append("SELECT ");
         try {
            // IMPORTANT! This is what forces the a new query when any parent data changes,
            // because the master data row containes creates a new ChildRecordSet when one changes
            tpl.cmpProp.state = State.Updated;

            if (exprCreate != null)
               createCount = context.toPosInt32(exprCreate.Eval(context, tpl), 0);

            if (VisEngine.ExitNow != null)
               return "";

			   // int.MaxValue means no limit, and no TOP clause is written.
			   int top = int.MaxValue;
			   if (exprTop != null)
				   top = (int)exprTop.Eval(context, tpl);

            if (VisEngine.ExitNow != null)
               return "";

            // A row limit caps TOP: a MaxRows of 0 gives TOP 1, and exprTop 50 with MaxRows 20
            // gives "TOP 20".
            if (VisEngine.LimitedRows)
            {
               if (VisEngine.MaxRows == 0)
                  top = 1;
               else
                  if (VisEngine.MaxRows < top)
                     top = VisEngine.MaxRows;
            }
			   if (top < int.MaxValue)
			   {
				   strTop = top.ToString();
				   s.Append("TOP " + strTop + " ");
			   }
            bool first = true;
            foreach (Field f in fields)
				{
					if (first)
						first = false;
					else
						s.Append(", ");
					// Plain fields are written as prefix.fieldName and aggregates as "field AS
					// alias", separated by commas.
					s.Append(f.prefix + "." + f.fieldName);
				}
            foreach (Expression ex in aggregateFields)
				{
					if (first)
						first = false;
					else
						s.Append(", ");
               Field f = (Field)ex.Eval(context, tpl);
               if (VisEngine.ExitNow != null)
                  return "";

					s.Append(f.fieldName + " AS " + f.alias);
				}
				// With no columns at all, the constant 1 keeps the SELECT list valid.
				if (first)
               s.Append(" 1 ");
				s.Append(" FROM ");

            // JoinChain evaluates to the FROM text built by TableExpr and RelationExpr.
            s.Append(JoinChain.Eval(context, tpl).ToString());

            if (exprWhere != null)
            {
               string whereClause = exprWhere.Eval(context, tpl).ToString();
               // Spaces are removed and the text is upper-cased, so "false AND x" or "x AND
               // FALSE" is detected. The method then returns null, and Load skips the query for a
               // null string.
               string compactWhere = whereClause.Replace(" ", "").ToUpper();

               if (compactWhere.StartsWith("FALSEAND") || compactWhere.EndsWith("ANDFALSE"))
                  return null;

					s.Append(" WHERE " + whereClause);
            }
				if (exprGroupby.Count > 0)
					s.Append(" GROUP BY " + CalculateGroupBy(context, tpl));
				if (exprHaving != null)
					s.Append(" HAVING " + exprHaving.Eval(context, tpl).ToString());
            if (exprOrderby != null)
               s.Append(" ORDER BY " + exprOrderby.Eval(context,tpl).ToString());
            if (VisEngine.ExitNow != null)
               return "";

				s.Append(";");
         }
         catch (Exception e)
         {
            // After an error the SQL built so far is still returned, so the caller may get an
            // incomplete statement.
            ErrorLog.Log(ErrorMode.RunTime, Priority.Error, tpl, VisEngine.curTplProp, e.Message,
               VisEngine.curExprToken, 0);
         }

			return s.ToString();
		}

		/// <summary>
		/// FieldExpr entries are written as bracketed "[prefix.field]", and other entries as their
		/// evaluated text, for example "[c.Name], Year(d)".
		/// </summary>
		public string CalculateGroupBy(VisComponent context, Template tpl)
		{
			StringBuilder s = new StringBuilder(50);
			bool first = true;
			foreach (Expression n in exprGroupby)
			{
				if (first)
					first = false;
				else
					s.Append(", ");

				FieldExpr ex = n as FieldExpr;
				if (ex == null)
				{
					s.Append(n.Eval(context, tpl).ToString());
					if (VisEngine.ExitNow != null)
						return "";

				}
				else
					s.Append("[" + ex.join.prefix + "." + ex.fieldName + "]");
			}
			return s.ToString();
		}



		/// <summary>
		/// Finds the join whose prefix matches the supplied relation name
		/// </summary>
		/// <returns>The join and whether there is a join, since both results are captured
		/// in join</returns>
		public bool HasPrefix(string relName, out Join join, PathInfo pi)
		{
         join = null;
         Join lastJoin = null;

         // With a GROUP BY and outside a tail expression, only the last join can match. Otherwise
         // any join matches, compared case-insensitively.
         if (!pi.inTailExpr && exprGroupby.Count > 0)
         {
            lastJoin = joinList[joinList.Count - 1];
            if (relName.ToUpper() == lastJoin.prefix.ToUpper())
               join = lastJoin;
         }
         else
            join = joinList.Find(
               delegate(Join j)
               {
                  return relName.ToUpper() == j.prefix.ToUpper();
               });
         return join != null;
      }

        /// <summary>
        /// This returns how many joins have the column, with join set to the last one found, so a
        /// caller can tell one match from none or several.
        /// </summary>
        public int HasField(string fieldName, out Join join)
        {
            join = null;
            int count = 0;
            foreach (Join j in joinList)
            {
                if (j.table.Columns.ContainsKey(fieldName))
                {
                    join = j;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Return the prefix to the supplied field name
        /// </summary>
        public string FieldPrefix(string fieldName)
      {
         // The first select field with the name, compared case-insensitively, gives the prefix;
         // null means no such field.
         foreach (Field f in fields)
         {
            if (f.fieldName.ToLower() == fieldName.ToLower())
               return f.prefix;
         }
         return null;
      }

		/// <summary>
		/// Like HasField, this counts the joined tables that define the relationship and keeps the
		/// last match in rel.
		/// </summary>
		public int HasRelation(string relationName, out Relationship rel)
		{
			rel = null;
			int count = 0;
			foreach (Join j in joinList)
			{
            Relationship r;
            if (j.table.Relationships.TryGetValue(relationName, out r))
            {
               rel = r;
               count++;
            }
		   }
		   return count;
	   }

      public int AddKeyFields(Join join)
      {
         // Key fields cannot be added once grouping exists; the error names the current template
         // and property.
         if (exprGroupby.Count > 0)
            throw new Exception("Don't add key fields to Group By: " + VisEngine.curTemplate +
               "!" + VisEngine.curTplProp.Name);

         foreach (Column key in join.table.Keys.Values)
         {
            // Each key column of the joined table becomes a select field under the join's prefix,
            // and the return value is the number of keys.
            AddField(new Field() { fieldName = key.Name, prefix = join.prefix, tableName = primaryTable });
         }
         return join.table.Keys.Count;
      }

      public int AddField(Field field)
      {
         // A duplicate has the same prefix, name and aggregate flag, compared case-insensitively;
         // the return value is the count of existing matches, so 0 means the field was added.
         int i = (from p in fields where p.prefix.ToUpperInvariant() == field.prefix.ToUpperInvariant() &&
                     p.fieldName.ToUpperInvariant() == field.fieldName.ToUpperInvariant() &&
                     p.isAggregate == field.isAggregate
                  select p).Count();

         if (i == 0)
            fields.Add(field);

         return i;
      }

      public void AddAggregateField(Expression field)
      {
         if (!aggregateFields.Contains(field))
            aggregateFields.Add(field);
      }

      /// <summary>
      /// This clears the columns and rows but leaves the table in the DataSet.
      /// </summary>
      public void Unload()
      {
         if (RecordSet != null)
         {
            RecordSet.Columns.Clear();
            RecordSet.Clear();
         }
      }

      public void Load(string sql, Template tpl)
      {
         // addedRows is emptied first, so that it lists only the rows created by this load.
         tpl.RowTpl.addedRows.Clear();

         if (!tpl.FormTpl.updating)
            Debug.Print("Should be updating1");

         try
         {
            // The old rows are cleared before Fill, so the new result does not add to the previous
            // one.
            RecordSet = dataSet.Tables[Name];
            if (RecordSet != null)
               RecordSet.Rows.Clear();

            if (sql != null)
            {
               OleDb.OleDbCommand cmd = new OleDb.OleDbCommand(sql, VisEngine.DataMaps[0].Connection);
               adapter.SelectCommand = cmd;

               adapter.Fill(dataSet, Name);
            }

            // The table is read again because Fill creates it when it did not exist yet.
            RecordSet = dataSet.Tables[Name];

            for (int i = 0; i < createCount; i++)
            {
               // The blank rows are made from the row template's own RecordSet and added to this
               // table, and each one is also recorded in addedRows.
               DataRow dr = tpl.RowTpl.RowsExpr.RecordSet.NewRow();
               RecordSet.Rows.Add(dr);
               tpl.RowTpl.addedRows.Add(dr);
            }
         }
         catch (Exception e)
         {
            // Load errors are logged against the template's rows property rather than thrown.
            ErrorLog.Log(ErrorMode.RunTime, Priority.Error, tpl, tpl.propRows, "Cannot load the rows: " + e.Message,
               tpl.propRows.startChain, 0);
         }
         if (!tpl.FormTpl.updating)
            Debug.Print("Should be updating2");
      }

		private Column getColumn(Field field)	
		{
			// The table is looked up by the field's tableName in the first data map; a missing
			// table or column yields null, and getColumns leaves such fields out.
			Table tbl = VisEngine.DataMaps[0].getTable(field.tableName);
			if (tbl != null)
				return tbl.getColumn(field.fieldName);
			return null;
		}

		private List<Column> getColumns(List<Field> fields)
		{
			List<Column> list = new List<Column>();
			Column col = null;
			foreach (Field field in fields)
			{
				col = getColumn(field);
				if (col != null)
					list.Add(col);
			}
			return list;
		}

	}
}
