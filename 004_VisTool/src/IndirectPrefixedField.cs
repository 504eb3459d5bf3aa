/*
 * Reads and writes a data-row field on a component reached through another expression, or through
 * the current context when there is no left side. Both methods evaluate the left side, record this
 * token as the current expression, turn the result into a component with VisComponent.GetComp, and
 * work on that component's Row. Eval tries the prefixed column name before the bare one, while
 * Assign checks the bare name first. Assign turns null or blank text into DBNull and, after a
 * change, registers the component's template in its form's DirtyDataTemplates.
 */
using System;
using System.Data;
using System.Linq;

namespace VisTool
{
    public class IndirectPrefixedField : Expression
    {

        public readonly string fieldName;
        public readonly string prefix;
        public Expression leftSideExpr;


        public IndirectPrefixedField(Expression e, string prefix, string field, Token t)
        {
            fieldName = field;
            this.prefix = prefix;
            this.token = t;
            leftSideExpr = e;
        }

    

        public override object Eval(VisComponent context, Template tpl)
        {
            object left;
            if (leftSideExpr == null)
                left = context;
            else
                left = leftSideExpr.Eval(context, tpl);
            // A pending cross-reference pause from the left side stops evaluation before any row
            // is read.
            if (VisEngine.ExitNow != null) return null;

            VisEngine.curExprToken = token;

            VisComponent cmp = VisComponent.GetComp(left);
            if (cmp == null)
                throw new Exception("This is an indirect reference. The left-hand side must be a component");

            Object res;
            // A missing column makes the indexer throw, so the bare field name is tried next. For
            // prefix "a" and field "b", the column "a.b" is read first, then "b".
            try
            {
                res = cmp.Row[prefix + "." + fieldName];
            }
            catch (Exception)
            {
                try
                {
                    res = cmp.Row[fieldName];
                }
                catch (Exception)
                {
                    throw new Exception("This is an indirect reference. Must refer to a field in " +
                        cmp.tpl.Name +
                        ". The field must be used already in some formula.");
                }

            }

            // Empty database values reach expressions as null.
            if (res is System.DBNull)
                return null;
            return res;
        }

        public override bool Assign(VisComponent context, Template tpl, object newVal, out object setValue)
        {
            object lhs;
            if (leftSideExpr == null)
                lhs = context;
            else
                lhs = leftSideExpr.Eval(context, tpl);

            setValue = null;
            if (VisEngine.ExitNow != null) return false;
            VisEngine.curExprToken = token;

            VisComponent cmp = VisComponent.GetComp(lhs);
            if (cmp == null)
                throw new Exception("This is an indirect reference. " + this.token.val + " must be a component");

            bool changed = false;

            // Null or whitespace-only text is stored as DBNull, so clearing a field writes an
            // empty database value rather than an empty string.
            if (newVal == null || (newVal is string && string.IsNullOrWhiteSpace((string)newVal))) 
                newVal = System.DBNull.Value;

            DataRow row = cmp.Row;

            if (newVal == null || (newVal is string && string.IsNullOrWhiteSpace((string)newVal))) 
                newVal = System.DBNull.Value;




            if (row.Table.Columns.Contains(fieldName))
            {
                // object.Equals compares boxed values, so writing the same value again changes
                // nothing and leaves the template clean.
                if (!object.Equals(row[fieldName],newVal))
                {
                    row[fieldName] = newVal;
                    setValue = newVal;
                    changed = true;
                }
            }
            else if (row.Table.Columns.Contains(prefix + "." + fieldName))
            {
                // This branch writes without comparing, so it always counts as a change, and
                // setValue stays null.
                cmp.Row[prefix + "." + fieldName] = newVal;
                changed = true;
            }
            else
                throw new Exception("This is an indirect reference to a field in " +
                    cmp.tpl.Name +
                    ". But the field doesn't exist, maybe because it is not used by a formula in form " + cmp.tpl.FormTpl.Name);

            // The template is added once per form, keyed by its name.
            if (changed)
            {
                FormTemplate f = cmp.tpl.FormTpl;
                if (!f.DirtyDataTemplates.ContainsKey(cmp.tpl.Name))
                    f.DirtyDataTemplates.Add(cmp.tpl.Name, cmp.tpl);

            }
            // The result is true whenever a column was found, even if the value was unchanged.
            return true;
        }
    }
}
