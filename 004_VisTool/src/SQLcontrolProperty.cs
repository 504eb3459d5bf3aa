/*
 * Turns a value into text for SQL. SQLcontrolProperty writes a literal: strings in double quotes
 * with inner quotes doubled, dates between # signs in month/day/year form, numbers and booleans
 * through codeCulture, and null as Null, each with a trailing space. Any other type throws.
 * SQL_inject writes the value's text unchanged, or "" for null.
 */
using System;
using System.Text;

namespace VisTool
{ 
	public class SQLcontrolProperty : Expression
      {
      public Expression e1;

      public SQLcontrolProperty(Expression e1)
			{
			this.e1 = e1;
			}

		public override object Eval(VisComponent context, Template tpl)
		{
         VisEngine.curExprToken = token;

         StringBuilder s = new StringBuilder();
         s.Append(" ");
         object o = e1.Eval(context, tpl);
         if (VisEngine.ExitNow != null)
            return "";

         // A string such as He said "hi" becomes "He said ""hi""".
         if (o is string)
            s.Append("\"" + ((string)o).Replace("\"", "\"\"") + "\" ");
			else
         if (o is DateTime)
            s.Append("#" + ((DateTime)o).ToString("MM/dd/yyyy H:mm:ss", VisEngine.codeCulture) + "# ");
			else
      if (o is Int32) s.Append(Convert.ToString(o, VisEngine.codeCulture) + " "); else
      if (o is Int64) s.Append(Convert.ToString(o, VisEngine.codeCulture) + " "); else
      if (o is Single) s.Append(Convert.ToString(o, VisEngine.codeCulture) + " "); else
      if (o is Double) s.Append(Convert.ToString(o, VisEngine.codeCulture) + " "); else
      if (o is Boolean) s.Append(Convert.ToString(o, VisEngine.codeCulture) + " "); else
         if (o == null)
            s.Append("Null ");
			else
            throw new Exception("The operand must be text, number, bool, date or null");

         return s;
		}
	}

	public class SQL_inject : Expression
      {
      public Expression e1;

		public SQL_inject(Expression e1)
		{
			this.e1 = e1;
		}

		public override object Eval(VisComponent context, Template tpl)
		{
         VisEngine.curExprToken = token;

			object o = e1.Eval(context, tpl);			
			return (o == null ? "" : o.ToString());
		}
	}
}
