/*
 * Dialog that creates a new file. The user types or browses to a directory, enters a name and
 * picks a type from a combo box. OK passes the combined path to the controller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace uVisStudio.VisExplorer
{
    public partial class VisFileDialog : Window
    {
        private Controller controller = Controller.Instance;

        public VisFileDialog()
        {
            InitializeComponent();
            this.Background = ColorConstants.DialogWindowBackground();
        }

        private void BrowseButtonClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog diagDialog = new System.Windows.Forms.FolderBrowserDialog
                                                                      {
                                                                          Description = "Select directory"
                                                                      };
            if (diagDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                directoryTextBox.Text = diagDialog.SelectedPath;
            }
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // The window closes before the file is created, and the text boxes are still read
            // after Close.
            Close();
            string fileName = fileNameTextBox.Text;
            string type = GetFileType();
            // For example, name Main with the VISM entry selected gives Main.VISM, so the
            // extension is written in upper case.
            string fileNw = fileName + "." + type;
            controller.CreateFile(System.IO.Path.Combine(directoryTextBox.Text, fileNw));
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private string GetFileType()
        {
            // An item must be selected. Its text decides the type by its ending in any letter
            // case: text ending in VISM gives VISM, and any other text gives VIS.
            ComboBoxItem boxItem = (ComboBoxItem)fileTypeComboBox.SelectedItem;
            string str = (string)boxItem.Content;
            if (str.ToUpper().EndsWith("VISM")) return "VISM";
            else if (str.ToUpper().EndsWith("VIS")) return "VIS";
            else return "VIS";
        }
    }
}
