/*
 * Dialog that renames one project file. SetFile stores the original file name and fills the text
 * box with it. Return or OK runs Rename and then closes the dialog, while Escape or Cancel just
 * closes it. Rename refuses a form that is loaded, checks that a new .vis name is a valid
 * identifier, and passes the old and new names to the controller.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;

namespace uVisStudio.VisExplorer
{
    public partial class RenameFileDialog : Window
    {
        private Controller controller = Controller.Instance;

        private string fileNameWithExtension;

        public RenameFileDialog()
        {
            InitializeComponent();
            SetupEvents();
            textBox.Focus();
            this.Background = ColorConstants.DialogWindowBackground();
        }

        public void SetFile(string file)
        {
            this.fileNameWithExtension = textBox.Text = System.IO.Path.GetFileName(file);
        }

        private void SetupEvents()
        {
            textBox.LostFocus += TextBoxLostFocus;
            this.KeyDown += RenameFileDialogKeyDown;
        }

        private void Rename()
        {
            int count = 0;
            VisTool.FormTemplate formTemplate = null;
            string formName = null;
            // Only .vis files map to forms. A non-null template from GetFormTemplate is treated as
            // the form being open, which blocks the rename below.
            if (fileNameWithExtension.EndsWith(".vis", StringComparison.InvariantCultureIgnoreCase))
            {
                formName = fileNameWithExtension.Remove(fileNameWithExtension.Length - 4);
                formTemplate = VisTool.VisEngine.GetFormTemplate(formName, ref count);
            }
            string newFileName = textBox.Text.Trim();
            // An unchanged name does nothing. The comparison uses the trimmed new name and is
            // case-sensitive, so renaming "a.vis" to "A.vis" still goes on.
            if (fileNameWithExtension == newFileName)
                return;

            if (formTemplate != null)
                MessageBox.Show("Cannot rename the form here while it is open.\r\nEdit the form name in the property grid.");
            else
            {
                if (newFileName.EndsWith(".vis", StringComparison.InvariantCultureIgnoreCase))
                {
                    string newFormName = newFileName.Remove(newFileName.Length - 4).Trim();
                    if (!VisTool.Parser.IsIdent(newFormName))
                    {
                        MessageBox.Show(newFormName + " is not an identifier");
                        return;
                    }
                    // The form part is trimmed and the extension rewritten in lower case. For
                    // example, " Main .VIS" trims to "Main .VIS", loses four characters to "Main
                    // ", trims to "Main" and becomes "Main.vis".
                    newFileName = newFormName + ".vis";
                }
                controller.RenameFile(fileNameWithExtension, newFileName);
            }

        }

        private void RenameFileDialogKeyDown(object sender, KeyEventArgs e)
        {
            // The dialog closes after Rename even when Rename only showed a message and changed
            // nothing.
            if (e.Key == Key.Return)
            {
                Rename();
                Close();
            }
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void TextBoxLostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            Rename();
            Close();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
