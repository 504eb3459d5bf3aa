/*
 * Toolbar for the explorer with two actions: creating a new file through VisFileDialog preset to
 * the application directory, and opening an existing .vism or .vis file. Opening hands the chosen
 * file to the controller and then raises the static DirectoryOpened event, which the explorer
 * handles by rebuilding its tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;


namespace uVisStudio.VisExplorer
{
    public partial class VisExplorerMenu : UserControl
    {
        private Controller controller = Controller.Instance;
        /// <summary>
        /// The event is static, so a subscriber hears it from any instance; the sender passed is
        /// the directory string of the chosen file.
        /// </summary>
        public static event EventHandler DirectoryOpened;
        public VisExplorerMenu()
        {
            InitializeComponent();
            existingFileImage.Source = Properties.Resources.openHS.GetImage();
            this.Background = ColorConstants.MenuBackGround();
        }

        private void NewFileButtonClick(object sender, RoutedEventArgs e)
        {
            VisFileDialog fileDialog = new VisFileDialog();
            fileDialog.directoryTextBox.Text = VisTool.VisEngine.ApplicationDirectory;
            fileDialog.ShowDialog();
        }

        private void ExistingFileButtonClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog
                                                                      {
                                                                          Title = "Select application (.vism) or initial Form (.vis)"
                                                                      };

            openFileDialog.Filter = "All(*.vism; *.vis)| *.vism; *.vis";

            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string selectedFile = openFileDialog.FileName;
                string directory = System.IO.Path.GetDirectoryName(selectedFile);
                controller.AddFolder(selectedFile);
                // The event is raised without a null check, so at least one subscriber must be
                // attached at this point.
                DirectoryOpened(directory, new EventArgs());
            }
        }
    }
}
