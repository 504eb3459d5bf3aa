/*
 * Holds the formula text of one property of one template in a named form. Eval returns that text
 * unchanged. Assign finds the open form and its template, skipping ignored templates, and replaces
 * the property's formula with the string form of the new value, throwing when any step fails.
 */
using System;
using System.Runtime.CompilerServices;

namespace VisTool
{
	public class FormulaExpr : Expression
	{
		public string formula;
		public string formName;
      public string tplName;
      public string propertyName;

      public FormulaExpr(string formName, string tplName, string propertyName, string formula)
		{
			this.formName = formName;
       this.tplName = tplName;
       this.propertyName = propertyName;
       this.formula = formula;
		}

		public override object Eval(VisComponent context, Template tpl)
		{
			return formula;
		}

		public override bool Assign(VisComponent context, Template tpl, object r, out object setValue)
		{
			setValue = null;
       int cloneID = 0;
       FormTemplate form = VisEngine.GetFormTemplate(formName, ref cloneID);
       Template t;

			if (form == null)
			{
					throw new Exception("Form " + formName + " not open");
			}

			if (!form.Templates.TryGetValue(tplName, out t) || t.Ignore)
				throw new Exception("Template " + tplName + " does not exist");

	    // ToString is called on r, so the new value must be non-null.
	    if (VisEngine.CreateOrSetTemplateProperty(t, propertyName, r.ToString()) == null)
    			throw new Exception("Template " + tplName + " cannot be edited");

	 		setValue = r.ToString();

			return true;
		}
	}
}
