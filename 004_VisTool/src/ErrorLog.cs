/*
 * Collects diagnostics in a shared observable list, writes each one to a trace file, and can show
 * it in a message box. The static constructor opens the log file and attaches the trace listener
 * before any Log call runs. The template overloads find the property context, skip repeats for the
 * same token, stamp token positions and stop reporting past VisEngine.MaxErrors. The clear methods
 * remove entries together with their TokenError links and reset the error counter and cap flag.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using System.Diagnostics;

namespace VisTool
{
    public class ErrorLog
    {
        public static ObservableCollection<Error> Errors = new ObservableCollection<Error> { };
        static TextWriterTraceListener traceListener;

        public static FileStream traceLog  = null;
        /// <summary>
        /// Uses the first of ErrorLog0 to ErrorLog4 that does not exist, then deletes the next slot
        /// so a later run finds a free one. Example: with files 0 and 1 present, it writes
        /// ErrorLog2 and deletes ErrorLog3. If all five exist, i ends at 5, so ErrorLog5 is written
        /// and ErrorLog1 is deleted.
        /// </summary>
        static ErrorLog()
        {
            FileInfo fInfo = null;
            int i;
            for (i = 0; i < 5; i++)
            {
                fInfo = new FileInfo(VisEngine.ProgramDirectory + "\\ErrorLog" + i + ".txt");
                if (!fInfo.Exists) break;
            }
            traceLog = new FileStream(VisEngine.ProgramDirectory + "\\ErrorLog" + i + ".txt",FileMode.Create);
            traceListener = new TextWriterTraceListener(traceLog);
            // Flushes each trace line straight to the file, so the log stays complete if the
            // process ends abruptly.
            Trace.AutoFlush = true;
            Trace.Listeners.Add(traceListener);
            traceListener.WriteLine(System.DateTime.Now.ToString() + ", " + VisEngine.ProgramDirectory);
            fInfo = new FileInfo(VisEngine.ProgramDirectory + "\\ErrorLog" + ((i+1) % 5) + ".txt");
            fInfo.Delete();
        }

        /// <summary>
        /// Writes only to this file listener; nothing is added to Errors or counted.
        /// </summary>
        public static void Log(string str)
        {
            traceListener.WriteLine(str);
        }

        /// <summary>
        /// When the property name is not found, the name goes into the message, because the entry
        /// will only show "Property?".
        /// </summary>
        public static void Log(ErrorMode mode, Priority priority, Template tpl, string propName, string errorMessage, Token t, int Index)
        {
            PropInfo pInfo;
            TplProperty tplProp = TplProperty.GetTemplateProperty(tpl, propName, out pInfo);
            if (tplProp != null) Log(mode, priority, tpl, tplProp, errorMessage, t, Index);
            else Log(mode, priority, tpl, tplProp, propName + ": " + errorMessage, t, Index);
        }
        public static void Log(ErrorMode mode, Priority priority, Template tpl, TplProperty tplProp, string errorMessage, Token t, int Index)
        {
            bool addTokenError = false;
            string formName = "Frm?";
            string templateName = "Template?";
            string propertyName = "Property?";
            string tokstring = "Token?";
            int line = 1;
            int col = 1;
            int pos = 0;

            if (tpl != null)
            {
                templateName = tpl.Name; formName = tpl.FormTpl.Name;
            }
            if (tplProp != null) propertyName = tplProp.Name;

            if (tpl !=null && tplProp != null && tplProp.startChain != null)
            {
                // Without a token, points at the property's first EOL token, or at its last token
                // if there is none.
                if (t == null)
                {
                    t = tplProp.startChain;
                    while (t.next != null && t.kind != Parser.TkKind.EOL) t = t.next;
                }
                // An identical message on the same token returns before counting, so repeated
                // evaluations do not flood the list.
                foreach (TokenError te in tplProp.tokenErrors)
                    if (te.t == t && te.error.ErrorMessage == errorMessage) return;
                addTokenError = true;
                tokstring = t.val;
                // Stamps col and pos onto every token from the chain start up to t; the trace text
                // below reads them from t.
                ComputeTokenPosition(t, tplProp.startChain, ref line, ref col, ref pos);
           }

            VisEngine.ErrorCount++;
            // With MaxErrors 100, the 101st error is logged as the stop notice and later ones are
            // dropped silently. The counter still rises until a clear method resets it.
            if (VisEngine.ErrorCount > VisEngine.MaxErrors)
            {
                if (VisEngine.MaxErrorReported) return;
                VisEngine.MaxErrorReported = true;
                errorMessage = "Reported more than " + VisEngine.MaxErrors.ToString() + " errors. Stopped reporting.";
            }
            Error er = new Error(mode, priority, formName, templateName, propertyName, errorMessage, tpl, tplProp, t, Index);
            Errors.Add(er);
            // The link lets the duplicate check above and ClearRuntimeErrors find this entry
            // through the property.
            if (addTokenError) tplProp.tokenErrors.Add(new TokenError(er, t));

            // Shows the index only for run-time errors with a non-negative Index, and marks
            // properties with a blank formula as internal.
            string traceName =  formName + "." + templateName + (mode != ErrorMode.RunTime || Index < 0 ? "" : "[" + Index + "]") +
                                "! " + propertyName + (tplProp != null && string.IsNullOrWhiteSpace(tplProp.Formula) ? " (internal formula)" : "")
                + (t == null ? "(pos?) " : " (pos " + t.pos + ", line " + t.line + ", col " + t.col + (t.val.Length > 0 ? ", token " + t.val : "") + ") ");

            string traceMessage = errorMessage;
            Trace.WriteLine((priority == Priority.Warning ? "Warning: " : "Error: ") + traceName + traceMessage);

            if (priority == Priority.MsgBox) MessageBox.Show(traceName + "\n" + traceMessage, "VisTool", MessageBoxButtons.OK, MessageBoxIcon.Warning);            
        }

        /// <summary>
        /// Records every entry as ErrorMode.Vism with no template or property, so it is neither
        /// deduplicated nor capped. ClearAllErrors removes it whatever form is named.
        /// </summary>
        public static void Log(ErrorMode mode, Priority priority,string name1, string name2, string name3, string errorMessage, Token t)
        {
            VisEngine.ErrorCount++;
            Error e = new Error(ErrorMode.Vism, priority, name1, name2, name3, errorMessage, null, null, t, 0);
            Errors.Add(e);

            string traceName = (name1 + (name2 == null ? "" : ", ") + name2 + (name3 == null ? "" : ", ") + name3 + (t == null ? " (pos?)" : ", line " + t.line + ", , token " + t.val));
            string traceMessage = errorMessage;
            Trace.WriteLine((priority == Priority.Warning ? "Warning: " : "Error: ") + traceName + traceMessage);
            if (priority == Priority.MsgBox) MessageBox.Show(traceName + "\n" + traceMessage, "VisTool", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Walks the chain adding whitespace and token lengths, so pos is a 0-based character
        /// offset. After a token that starts new lines, the column counts the characters after the
        /// last newline. Example: space "\n  " gives col 3-0 = 3. Stops at the target, a
        /// self-linked token, or the chain's end.
        /// </summary>
        static void ComputeTokenPosition(Token target, Token startToken, ref int line, ref int col, ref int pos)
        {
            Token cTk = startToken;
            for (; ; )
            {
                if (cTk.lines == 0) col += cTk.space.Length;
                else
                {
                    line += cTk.lines;
                    col = cTk.space.Length - cTk.space.LastIndexOf('\n');
                }
                cTk.col = col;
                cTk.pos = pos += cTk.space.Length;
                col += cTk.val.Length;
                pos += cTk.val.Length;
                if (cTk == target || cTk == cTk.next || cTk.next == null) break;
                else cTk = cTk.next;
            }
        }

        /// <summary>
        /// Returns the earliest logged error for the property, or null.
        /// </summary>
        public static Error GetError(TplProperty tplProp)
        {
            for (int i = 0; i < Errors.Count; i++)
            {
                if (Errors[i].tplProp == tplProp) return Errors[i];
            }
            return null;
        }

        /// <summary>
        /// Decrementing i after a removal keeps the loop on the element that shifted into that
        /// slot. Only the first matching TokenError is removed per error.
        /// </summary>
        public static void ClearRuntimeErrors()
        {
            for (int i = 0; i < Errors.Count;i++)
            {
                Error err = Errors[i];
                if (err.mode == ErrorMode.RunTime)
                {
                    if (err.tplProp != null)
                    {
                        TplProperty tp = err.tplProp;
                        for (int j = 0 ; j < tp.tokenErrors.Count;  j++)
                            if (tp.tokenErrors[j].error == err)
                            {
                                tp.tokenErrors.RemoveRange(j, 1);
                                j--; break;
                            }
                    }
                    Errors.RemoveAt(i);
                    i--;
                }
            }
            // Resets the count even though compile-time errors stay in the list.
            VisEngine.ErrorCount = 0;
            VisEngine.MaxErrorReported = false;
        }

        /// <summary>
        /// Removes this form's errors, clearing all token links of their properties, and also every
        /// error with no property, whatever its form.
        /// </summary>
        public static void ClearAllErrors(string frmName)
        {
            for (int i = 0; i < Errors.Count; i++)
            {
                Error err = Errors[i];
                if (err.formName == frmName)
                {
                    if (err.tplProp != null) err.tplProp.tokenErrors.Clear();
                    Errors.RemoveAt(i);
                    i--;
                }
                else if (err.tplProp == null)
                {
                    Errors.RemoveAt(i);
                    i--;
                }
            }
            VisEngine.ErrorCount = 0;
            VisEngine.MaxErrorReported = false;
        }

        /// <summary>
        /// Debug.Print is compiled only into DEBUG builds, so this dump produces nothing in release
        /// builds.
        /// </summary>
        static void PrintErrors()
        {
            Debug.Print("ERROR LIST");

            string traceName;
            for (int i = 0; i < Errors.Count; i++)
            {
                Error er = Errors[i];
                traceName = er.priority.ToString() + " " + er.formName + "." + er.templateName + "." + er.propertyName
                    + (er.token == null ? "" : " (pos " + er.token.pos + ", " + er.token.line + ", " + er.token.col + (er.token.val.Length > 0 ? ", token " + er.token.val : "") + ") ");
                string traceMessage = er.ErrorMessage;
                Debug.Print(traceName + traceMessage);
            }
        }
    }
}
