/*
 * Reads and writes one column of the data row bound to a component, which comes from the left-hand
 * expression or, when there is none, from the evaluation context. Eval looks up the plain field
 * name and then the name qualified by the join prefix, and maps blank strings and DBNull to null.
 * Assign maps null or blank input to DBNull and writes only when the value differs. On a change it
 * registers the component's template in its form's DirtyDataTemplates.
 */
using System;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace VisTool
{
	public class FieldExpr : Expression
	{
      public string fieldName;
		public Join join;
		public Template rowTpl;
		public Expression leftSideExpr;
		int parentCount;

		public FieldExpr(Expression e, Join join, string field, Template rowTpl, int parentCount, Token t)
		{
			this.fieldName = field;
			this.join = join;
			this.rowTpl = rowTpl;
			this.parentCount = parentCount;
         token = t;
			leftSideExpr = e;
		}

		public override object Eval(VisComponent context, Template tpl)
		{
        
         object o = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
         if (VisEngine.ExitNow != null)
            return null;

         VisEngine.curExprToken = token;

         VisComponent selCmp = VisComponent.GetComp(o);

         // No component, no bound row, or a row whose table holds no rows all read as null rather
         // than failing.
         if (selCmp == null || selCmp.Row == null || selCmp.Row.Table.Rows.Count == 0)
            return null;

         object ret;
         // The lookup order is plain name first, then prefixed name: field "Name" with join prefix
         // "c" tries column "Name" and then "c.Name".
         if (selCmp.Row.Table.Columns.Contains(fieldName))
         {
            ret = selCmp.Row[fieldName];
         }
         else if (selCmp.Row.Table.Columns.Contains(join.prefix + "." + fieldName))
         {
            ret = selCmp.Row[join.prefix + "." + fieldName];
         }
         else
            return null;

   // Whitespace-only strings count as empty, the same as DBNull, so callers see one null
   // convention.
   if (ret is String && string.IsNullOrWhiteSpace((string)ret) ||
             ret is DBNull)
			   return null;
         else
            return ret;
		}

      public override bool Assign(VisComponent context, Template tpl, object newVal, out object setValue)
      {
         setValue = newVal;
         object o = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
         if (VisEngine.ExitNow != null)
            return false;

         VisEngine.curExprToken = token;

         VisComponent selCmp = VisComponent.GetComp(o);
         if (selCmp == null)
            throw new Exception("This is an indirect reference. " + token.val + " must be a component");

         bool Changed = false;

         DataRow row = selCmp.Row;

         // Rows that are detached or deleted are not written, and the method reports false.
         if (row == null || row.RowState == DataRowState.Detached || row.RowState == DataRowState.Deleted)
            return false;

         // Blank input is stored as DBNull, so the comparison below matches what the table already
         // holds for an empty cell.
         if (newVal == null || newVal is string && string.IsNullOrWhiteSpace((string)newVal))
            newVal = DBNull.Value;
	      if (row.Table.Columns.Contains(fieldName))
		   {
            if (!isEqual(row[fieldName], newVal))
            {
               row[fieldName] = newVal;
               setValue = row[fieldName];
               Changed = true;
            }
		   }
		   else
         {
            // This branch does not check that the prefixed column exists; if it is missing, the
            // DataRow indexer throws.
            if (!isEqual(row[join.prefix + "." + fieldName], newVal))
            {
               row[join.prefix + "." + fieldName] = newVal;
               setValue = row[join.prefix + "." + fieldName];
               Changed = true;
            }
         }
         // The stored DBNull is handed back as null, matching what Eval returns.
         if (setValue is DBNull)
            setValue = null;
         if (Changed)
         {
            FormTemplate f = selCmp.tpl.FormTpl;
            // The dictionary is keyed by template name, so each template is registered only once
            // however many fields change.
            if (!f.DirtyDataTemplates.ContainsKey(selCmp.tpl.Name))
               f.DirtyDataTemplates.Add(selCmp.tpl.Name, selCmp.tpl);
         }
         return true;
      }

      private bool isEqual(object db, object r)
      {
         if (object.Equals(db, r))
            return true;

         return false;
      }
	}
}
