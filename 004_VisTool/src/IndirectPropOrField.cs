/*
 * Resolves a reference of the form left.name or left!name at run time against the component that
 * the left side or the context yields. With a "." on a template that has rows, it reads or writes
 * a column of the component's data row. The plain name is tried first, then the name with the
 * prefix from the rows' FieldPrefix. Otherwise INDEX and LAST are answered from the component
 * itself, and other names go through VisEngine and the template property tables. A field write
 * registers the template in the form's DirtyDataTemplates, as FieldExpr does.
 */
using System;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Linq;
using Dc = System.Collections;
using Cd = System.ComponentModel;

namespace VisTool
{
   public class IndirectPropOrField : Expression
   {
      public readonly string dot;
      public string secName;
      public readonly string fieldOrProp;
      public Expression leftSideExpr;

      public IndirectPropOrField(Expression e, string dot, string secName, string fieldOrProp, Token t)
      {
         this.dot = dot;
         this.secName = secName;
         this.fieldOrProp = fieldOrProp;
         this.token = t;
         leftSideExpr = e;
      }

      public override object Eval(VisComponent context, Template tpl)
      {
         VisEngine.curExprToken = token;

         object o = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
         if (VisEngine.ExitNow != null)
            return null;

         // The token is set again after the left side is evaluated, because that evaluation may
         // have set its own token, and errors should point at this reference.
         VisEngine.curExprToken = token;

         VisComponent selCmp = VisComponent.GetComp(o);
         if (selCmp == null)
            throw new Exception("The lefthand side must refer to a component");

         Template selTpl = selCmp.tpl;
         object ret;
         bool isProperty;
         object retVal;

         // Only "." takes the field path; any other dot value falls through to INDEX, LAST or a
         // property lookup.
         if (dot == ".")
         {
            if (selTpl.RowTpl.RowsExpr == null)
               throw new Exception("The dot shows that this is an indirect reference to a field, but " +
                  selCmp.tpl.Name + " has no rows and thus no fields");

            // A missing column makes the DataRow indexer throw, so the catch serves as the
            // fallback to a prefixed column name.
            try
            {
               // This may throw errors
               ret = selCmp.Row[fieldOrProp];  // Or if this field doesn't exist, look for prefixed field
            }
            catch (Exception e)
            {
               // Maybe we'll find a prefixed field that matches
               string pfx = selCmp.Rows.FieldPrefix(fieldOrProp);
               // When FieldPrefix finds no field it returns null, the name becomes ".field", and
               // this lookup fails into the logging branch.
               try
               {
                  ret = selCmp.Row[pfx + "." + fieldOrProp];
               }
               catch (Exception e2)
               {
                  // The full error is logged with the context's index, and a LoggedException is
                  // then thrown in place of the original exception.
                  ErrorLog.Log(ErrorMode.RunTime, Priority.Error, tpl, VisEngine.curTplProp,
                     "The dot shows that this is an indirect reference to a field. "
                     + fieldOrProp + " must be a field in " + selCmp.tpl.Name +
                     ". Further, " + fieldOrProp + " must be used already in some formula in " + selCmp.tpl.Name,
                     token, context.Index());

                  throw new LoggedException();
               }
            }

            if (ret is DBNull)
               return null;
            else
               return ret;
         }

         else if (fieldOrProp.ToUpper() == "INDEX")
            return selCmp.Index();

         else if (fieldOrProp.ToUpper() == "LAST")
            return selCmp.Last();

         else
         {
            // GetValue reports through isProperty whether the name was a property; any other
            // result is rejected below.
            retVal = VisEngine.GetValue(selCmp, fieldOrProp, out isProperty);
            if (VisEngine.ExitNow != null)
               return retVal;

            if (isProperty)
            {
               return retVal;
            }
            else
               throw new Exception("The ! shows that this is an indirect reference to a property, but " +
                  fieldOrProp + " is not a property in " + selCmp.tpl.Name);
         }
      }

      public override bool Assign(VisComponent context, Template tpl, object newVal, out object setValue)
      {
         object o = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
         setValue = null;

         if (VisEngine.ExitNow != null)
            return false;

         VisEngine.curExprToken = token;

         VisComponent selCmp = VisComponent.GetComp(o);
         if (selCmp == null)
            throw new Exception("This is an indirect reference. " + token.val + " must be a component");

         bool Changed = false;
         Template selTpl = selCmp.tpl;

         // The field path is used only when the template has rows; a "." reference on a template
         // without rows goes on to the property lookup.
         if (dot == "." && selTpl.RowTpl.RowsExpr != null)
         {
            DataRow row = selCmp.Row;

            string suggestedPrefix = selCmp.Rows.FieldPrefix(fieldOrProp);

            if (newVal == null || newVal is string && string.IsNullOrWhiteSpace((string)newVal))
               newVal = DBNull.Value;

            // As in FieldExpr, the plain column name wins over the prefixed one when both exist.
            if (row.Table.Columns.Contains(fieldOrProp))
            {
               if (!object.Equals(row[fieldOrProp], newVal))
               {
                  row[fieldOrProp] = newVal;
                  setValue = row[fieldOrProp];
                  Changed = true;
               }
            }
            // Try and assign to a prpefixed field
            else if (row.Table.Columns.Contains(suggestedPrefix + "." + fieldOrProp))
            {
               // Unlike the branch above, this one writes without comparing values, so Changed is
               // set even when the value is unchanged.
               selCmp.Row[suggestedPrefix + "." + fieldOrProp] = newVal;
               setValue = selCmp.Row[suggestedPrefix + "." + fieldOrProp];
               Changed = true;
            }
            else
               throw new Exception("This is an indirect reference to a field in " + selCmp.tpl.Name +
                  ". But the field doesn't exist, maybe because it is not used by a formula in form " +
                  selCmp.tpl.FormTpl.Name);

            if (Changed)
            {
               FormTemplate f = selCmp.tpl.FormTpl;
               if (!f.DirtyDataTemplates.ContainsKey(selTpl.Name))
                  f.DirtyDataTemplates.Add(selTpl.Name, selTpl);
            }

            return true; // there was no error, so it's as if it was a property
         }

         // Now for a property
         PropInfo propInfo;
         // This resolves the name against the template's properties, giving the template property
         // and its PropInfo.
         TplProperty tpr = TplProperty.GetTemplateProperty(selTpl, fieldOrProp, out propInfo);

         // When the template has no such property, this returns false without throwing.
         if (tpr == null)
            return false;

         else if (propInfo is ValueInfo)
         {
            ValueInfo pi = propInfo as ValueInfo;
            // A ValueInfo property is set on the component through its setter.
            pi.PropertySetter.SetValue(selCmp, newVal, null);
            return true;
         }
         else if (propInfo == null)
         {
            // With no PropInfo, the value goes into the component's designer value slot at the
            // property's cmpPropIndex.
            selCmp.designerPropValues[tpr.cmpPropIndex].Value = newVal;
            return true;
         }

         // This point is reached only for a PropInfo kind that is neither handled case, and the
         // message depends on which dot was written.
         if (dot == "!")
            throw new Exception("This is an indirect reference. " + fieldOrProp + " must be a property in " + selCmp.tpl.Name);

         throw new Exception("This is an indirect reference. " + fieldOrProp + " must be a property or a field in " +
            selCmp.tpl.Name + ". The field must be used already in some formula.");

      }
   }
}
