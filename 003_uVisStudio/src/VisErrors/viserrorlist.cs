/*
 * Shows the global error log as a list of red items and lets the user jump from one of them to its
 * error. The constructor subscribes ShowErrors to changes of ErrorLog.Errors, so each change
 * rebuilds the whole list. Pressing Return or double-clicking passes the selected item's Error to
 * PropertyBoxManager.ShowError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisTool;
using uVisStudio.VisPropertyBox;
using System.Windows.Media;
using System.Windows.Input;

namespace uVisStudio.VisErrors
{
    public partial class VisErrorList : UserControl
    {
        public VisErrorList()
        {
            InitializeComponent();
            ErrorLog.Errors.CollectionChanged += ShowErrors;
            ErrorList.MouseDoubleClick += ErrorListMouseDoubleClick;
            ErrorList.KeyDown += ErrorListKeyDown;
        }

        private void ErrorListKeyDown(object sender, KeyEventArgs e)
        {
            // Any key other than Return is ignored, so ordinary list navigation keeps working.
            if (e.Key != Key.Return) return;
            
            if (ErrorList.SelectedItem == null)
                return;
            ErrorItem item = (ErrorItem)ErrorList.SelectedItem;
            PropertyBoxManager.ShowError(item.Error);
        }

        private void ErrorListMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ErrorList.SelectedItem == null)
                return;
            ErrorItem item = (ErrorItem) ErrorList.SelectedItem;
            PropertyBoxManager.ShowError(item.Error);
        }
        
        public void ShowErrors(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ErrorList.Items.Clear();
            // Distinct drops repeated entries by the default equality of Error, so an entry logged
            // twice appears once.
            IEnumerable<Error> filteredErrors = ErrorLog.Errors.Distinct();
            foreach (Error error in filteredErrors)
            {
                string message = error.formName + ": " + error.templateName;
                // Compile-time errors show the property, the source line and the token. Other
                // modes add the instance index in brackets for run-time errors with a non-negative
                // Index, and mark a property whose formula is blank as an internal formula.
                // Example: form F, template T, run time, Index 2 and property P give "F: T[2]! P:
                // " followed by the message.
                if (error.mode == ErrorMode.CompileTime)
                    message += " " + error.propertyName + ", line " + error.token.line + " " + error.token.val + ": " + error.ErrorMessage;
                else
                    message += (error.mode == ErrorMode.RunTime && error.Index>=0?"["+error.Index+"]":"")
                                +"! " +error.propertyName +(error.tplProp!=null && string.IsNullOrWhiteSpace(error.tplProp.Formula)? " (internal formula)" : "")
                                + ": " + error.ErrorMessage;
                ErrorItem item = new ErrorItem(error, message, Brushes.Red);
                ErrorList.Items.Add(item);
            }
        }
        
    }
}
