using System;
using System.Data;
using System.Linq;

namespace VisTool
{
    /// <summary>
    /// Reads or writes a field of a component's data row, trying the "prefix.field" column name and
    /// the bare field name.
    /// </summary>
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
            object a;
            if (leftSideExpr == null)
                a = context;
            else
                a = leftSideExpr.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return null;

            VisEngine.curExprToken = token;

            VisComponent c = VisComponent.GetComp(a);
            if (c == null)
                throw new Exception("This is an indirect reference. The left-hand side must be a component");

            Object res;
            // The prefixed column name is tried first; if the row lacks it, the bare name is tried
            // before reporting the error.
            try
            {
                res = c.Row[prefix + "." + fieldName];
            }
            catch (Exception)
            {
                try
                {
                    res = c.Row[fieldName];
                }
                catch (Exception)
                {
                    throw new Exception("This is an indirect reference. Must refer to a field in " +
                        c.tpl.Name +
                        ". The field must be used already in some formula.");
                }

            }

            // Database nulls are returned to formulas as null.
            if (res is System.DBNull)
                return null;
            return res;
        }

        public override bool Assign(VisComponent context, Template tpl, object res, out object setValue)
        {
            object lhs;
            if (leftSideExpr == null)
                lhs = context;
            else
                lhs = leftSideExpr.Eval(context, tpl);

            setValue = null;
            if (VisEngine.ExitNow != null) return false;
            VisEngine.curExprToken = token;

            VisComponent ln = VisComponent.GetComp(lhs);
            if (ln == null)
                throw new Exception("This is an indirect reference. " + this.token.val + " must be a component");

            bool changed = false;

            // Null and blank or whitespace strings are stored as DBNull, so clearing a field
            // writes a database null.
            if (res == null || (res is string && string.IsNullOrWhiteSpace((string)res))) 
                res = System.DBNull.Value;

            DataRow r = ln.Row;

            if (res == null || (res is string && string.IsNullOrWhiteSpace((string)res))) 
                res = System.DBNull.Value;




            // On this path the bare name is checked first, the reverse of the order used when
            // reading.
            if (r.Table.Columns.Contains(fieldName))
            {
                // Writing an equal value is skipped, so an unchanged row is not marked dirty.
                if (!object.Equals(r[fieldName],res))
                {
                    r[fieldName] = res;
                    setValue = res;
                    changed = true;
                }
            }
            else if (r.Table.Columns.Contains(prefix + "." + fieldName))
            {
                // This path always counts as a change and leaves setValue null.
                ln.Row[prefix + "." + fieldName] = res;
                changed = true;
            }
            else
                throw new Exception("This is an indirect reference to a field in " +
                    ln.tpl.Name +
                    ". But the field doesn't exist, maybe because it is not used by a formula in form " + ln.tpl.FormTpl.Name);

            if (changed)
            {
                FormTemplate f = ln.tpl.FormTpl;
                // Each dirty template is recorded once by name in its form so its data is saved.
                if (!f.DirtyDataTemplates.ContainsKey(ln.tpl.Name))
                    f.DirtyDataTemplates.Add(ln.tpl.Name, ln.tpl);

            }
            return true;
        }
    }
}
