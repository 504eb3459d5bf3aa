/*
 * Collects errors into a shared observable collection and writes each one to a log file beside the
 * program through a trace listener. The static constructor picks a log file from five numbered
 * ones, attaches it to Trace, and deletes the next file in the cycle. The token-aware Log
 * overloads work out line and column positions, skip a message already recorded for the same
 * token, link the error back to its property, and stop reporting past VisEngine.MaxErrors. The
 * clear methods remove entries and their token links, then reset the shared error counter and cap
 * flag.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Collections.ObjectModel;

using Parser;

namespace VisTool
{
   public class ErrorLogging
   {
      /// <summary>
      /// Shared by every overload and by GetError and the clear methods; entries stay in insertion
      /// order.
      /// </summary>
      static public ObservableCollection<Error> Errors;
      /// <summary>
      /// Also registered in Trace.Listeners, so the Trace.WriteLine calls in the error overloads
      /// reach this file, while Log(String) writes only here.
      /// </summary>
      static TextWriterTraceListener traceListener;

      //--------------------------- Constructors ---------------------------

      static ErrorLogging()
      {
         Errors = new ObservableCollection<Error>();
         FileStream fs = null;
         FileInfo fi = null;

         int i;
         // Stops at the first missing file, for example ErrorLog0 and ErrorLog1 exist and
         // ErrorLog2 does not, so i is 2; if all five exist, the loop ends with i at 5.
         for (i = 0; i < 5; i++)
         {
            fi = new FileInfo(VisEngine.ProgramDirectory + "\\ErrorLog" + i + ".txt");
            if (!fi.Exists) break;
         }
         // FileMode.Create truncates any existing file with this name, so each run starts a fresh
         // log.
         fs = new FileStream(VisEngine.ProgramDirectory + "\\ErrorLog" + i + ".txt", FileMode.Create);
         traceListener = new TextWriterTraceListener(fs);

         // Each written line is flushed at once, so the log is complete even if the process ends
         // abruptly.
         Trace.AutoFlush = true;
         Trace.Listeners.Add(traceListener);
         traceListener.WriteLine(DateTime.Now.ToString() + ", " + VisEngine.ProgramDirectory);
         // With i at 2 this deletes ErrorLog3.txt, which leaves a missing file for the next start
         // to find.
         fi = new FileInfo(VisEngine.ProgramDirectory + "\\ErrorLog" + ((i + 1) % 5) + ".txt");
         fi.Delete(); // always get rid of next file
      }

      //--------------------------- Log ---------------------------

      /// <summary>
      /// Records the message in the log file (which resides in the same directory
      /// as the program exe)
      /// </summary>
      /// <param name="str">message</param>
      static public void Log(String str)
      {
         traceListener.WriteLine(str);
      }

      /// <summary>
      /// Logs error in the ObeservableCollection Errors (which is bound to a control).
      /// </summary>
      /// <param name="priority">enum 'Handled', 'Warning', 'MsgBox'</param>
      public static void Log(ErrorMode mode, Priority priority, Template tpl, String propName, String errorMessage, 
                             Token t, int Index)
      {
         PropInfo pInfo;
         // The out value from this lookup is overwritten by the TryGetValue below; when propName
         // is not a known property, it is prefixed to the message so the name still shows.
         TplProperty tplProp = TplProperty.GetTemplateProperty(tpl, propName, out pInfo);
         if (tpl.Info.PropertyByName.TryGetValue(propName, out pInfo))
            ErrorLogging.Log(mode, priority, tpl, tplProp, errorMessage, t, Index);
         else ErrorLogging.Log(mode, priority, tpl, tplProp, propName + ": " + errorMessage, t, Index);
      }

      //--------------------------- Log ---------------------------

      /// <summary>
      /// Logs error in the ObeservableCollection Errors (which is bound to a control).
      /// </summary>
      /// <param name="t">token or null</param>
      /// <param name="Index">Index in vis, -1 if not applicable</param>
      static public void Log(ErrorMode mode, Priority priority, Template tpl,
                             TplProperty tplProp, String errorMessage, Token t, int Index)
      {
         bool addTokenError = false;
         String frmName = "Frm?", tplName = "Template?", propName = "Property?", tokenName = "Token?";
         int line = 1, col = 1, pos = 0;

         if (tpl != null) { tplName = tpl.Name; frmName = tpl.FormTpl.Name; }
         if (tplProp != null) propName = tplProp.Name;
         // Position and duplicate tracking happen only when the property has a token chain.
         if (tpl != null && tplProp != null && tplProp.startChain != null)
         {
            if (t == null)
            { // If no token given, it happens to be the last token in line
               // The walk stops at the first EOL token or at the last token of the chain.
               t = tplProp.startChain;
               while (t.next != null && t.kind != TkKind.EOL) t = t.next;
            }
            // A repeat of the same message on the same token returns before the error counter is
            // touched.
            foreach (TokenError te in tplProp.tokenErrors)
               if (te.t == t && te.error.ErrorMessage == errorMessage) return; // no need for duplicate message
            addTokenError = true;
            tokenName = t.val;

            // Writes col and pos into each chain token up to t; line is built up only in the local
            // variable.
            ComputeTokenPosition(t, tplProp.startChain, ref line, ref col, ref pos);
         }

         VisEngine.ErrorCount++;
         // For example, with MaxErrors at 100 the 101st error is replaced by a summary message,
         // and every later one is dropped while the counter still grows.
         if (VisEngine.ErrorCount > VisEngine.MaxErrors)
         {
            if (VisEngine.MaxErrorReported) return;
            VisEngine.MaxErrorReported = true;
            errorMessage = "Reported more than " + VisEngine.MaxErrors + " errors. Stopped reporting.";
         }

         Error newErr = new Error(mode, priority, frmName, tplName, propName, errorMessage, tpl, tplProp, t, Index);
         Errors.Add(newErr);
         // This link lets ClearRuntimeErrors and ClearAllErrors detach the error from the
         // property.
         if (addTokenError) tplProp.tokenErrors.Add(new TokenError(newErr, t));

         // An [Index] suffix is added only for runtime errors with a non-negative index.
         String title = frmName + "." + tplName + ((ErrorMode.RunTime == mode && Index >= 0) ? "[" + Index + "]" : "") + "! " + propName +
                        (t == null ? "(pos?) " :
                        (" (pos " + t.pos + ", line " + t.line + ", col " + t.col + (t.val.Length > 0 ? ", token " + t.val : "") + ") "));
         String msg = errorMessage;
         Trace.WriteLine((priority == Priority.Warning ? "Warning: " : "Error: ") + title + msg);
         // MsgBox priority shows a modal dialog, so the caller waits until the user closes it.
         if (priority == Priority.MsgBox)
            MessageBox.Show(title + "\n" + msg, "VisTool", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }

      /// <summary>
      /// Logs error in the ObeservableCollection Errors (which is bound to a control).
      /// Does not do any token sensitive logging
      /// </summary>
      /// <param name="name1">either form, or csv file, or name of command</param>
      /// <param name="name2">script within form or column</param>
      /// <param name="name3">name of command</param>
      /// <param name="t">token or null</param>
      static public void Log(ErrorMode mode, Priority priority, String name1, String name2, String name3,
                             String errorMessage, Token t)
      {
         // This overload counts the error but skips the MaxErrors check, records it as
         // ErrorMode.Vism with Index 0, and gives it no property.
         VisEngine.ErrorCount++;
         Error newErr = new Error(ErrorMode.Vism, priority, name1, name2, name3, errorMessage, null, null, t, 0);
         Errors.Add(newErr);

         // For example, name1 "A", name2 null and name3 "C" give "A, C", and with no token "
         // (pos?)" is appended.
         String title = name1 + (null == name2 ? "" : ", ") + name2 + (null == name3 ? "" : ", ") + name3 +
                        (t == null ? " (pos?)" : ", line " + t.line + ", , token " + t.val);
         String msg = errorMessage;
         Trace.WriteLine((priority == Priority.Warning ? "Warning: " : "Error: ") + title + msg);
         if (priority == Priority.MsgBox)
            MessageBox.Show(title + "\n" + msg, "VisTool", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      }

      //--------------------------- ComputeTokenPosition ---------------------------

      /// <summary>
      /// propToken does not have line/col
      /// </summary>
      private static void ComputeTokenPosition(Token target, Token startToken, ref int line, ref int col, ref int pos)
      {
         // Goes from startToken to target, adding each token's leading whitespace and text; pos is
         // a 0-based character offset and col is 1-based.
         Token t = startToken;
         while (true)
         {
            // After a newline, col is the length of the text after the last '\n'; for space "\n
            // ", that is 3 - 0 = 3.
            if (t.lines == 0) col += t.space.Length;
            else
            {
               line += t.lines;
               col = t.space.Length - t.space.LastIndexOf('\n');
            }
            t.col = col;
            t.pos = pos += t.space.Length;

            col += t.val.Length;
            pos += t.val.Length;
            // Also stops on a token that links to itself or at the end of the chain, so a target
            // missing from the chain cannot loop forever.
            if (t == target || t == t.next || t.next == null) break;
            t = t.next;
         }
      }

      //--------------------------- GetError ---------------------------

      /// <summary>
      /// Returns error for a property, there can be only one
      /// </summary>
      static public Error GetError(TplProperty tplProp)
      {
         // Linear search that returns the first error recorded for the property, or null.
         for (int i = 0; i < Errors.Count; i++)
         {
            if (Errors[i].tplProp == tplProp) return Errors[i];
         }
         return null;
      }

      //--------------------------- ClearRuntimeErrors ---------------------------

      /// <summary>
      /// Clears RunTime Errors
      /// </summary>
      static public void ClearRuntimeErrors()
      {
         // Each RemoveAt is followed by i-- so the element shifted into slot i is still checked.
         for (int i = 0; i < Errors.Count; i++)
         {
            Error e = Errors[i];
            if (e.mode == ErrorMode.RunTime)
            {
               if (e.tplProp != null)
               {
                  TplProperty tp = e.tplProp;
                  for (int j = 0; j < tp.tokenErrors.Count; j++)
                     if (tp.tokenErrors[j].error == e)
                     {
                        tp.tokenErrors.RemoveRange(j, 1);
                        j--;
                        break;
                     }
               }
               Errors.RemoveAt(i);
               i--;
            }
         }
         // The counter and cap flag are reset even though non-runtime errors remain in the list.
         VisEngine.ErrorCount = 0;
         VisEngine.MaxErrorReported = false;
      }

      //--------------------------- ClearAllErrors ---------------------------

      /// <summary>
      /// Clears all errors for "TplProperties" in frmName
      /// </summary>
      static public void ClearAllErrors(String frmName)
      {
         // Removes the errors of frmName and also every error that has no property, such as those
         // from the name-based overload.
         for (int i = 0; i < Errors.Count; i++)
         {
            Error e = Errors[i];
            if (e.formName == frmName)
            {
               // Clears all token links of the property, not only the one for this error.
               if (e.tplProp != null) e.tplProp.tokenErrors.Clear();
               Errors.RemoveAt(i);
               i--;
            }
            else if (e.tplProp == null)
            {
               Errors.RemoveAt(i);
               i--;
            }
         }
         VisEngine.ErrorCount = 0;
         VisEngine.MaxErrorReported = false;
      }

      //--------------------------- PrintErrors ---------------------------

      private static void PrintErrors()
      {
         // Writes each error to debug output, using the same title layout as the token-aware Log.
         Debug.Print("ERROR LIST");
         for (int i = 0; i < Errors.Count; i++)
         {
            Error e = Errors[i];
            String title = e.priority + " " + e.formName + "." + e.templateName + "." + e.propertyName +
                           (e.token == null ? "" :
                           (" (pos " + e.token.pos + ", " + e.token.line + ", " + e.token.col + 
                            (e.token.val.Length > 0 ? ", token " + e.token.val : "") + ") "));
            String msg = e.ErrorMessage;
            Debug.Print(title + msg);
         }
      }

   }
}
