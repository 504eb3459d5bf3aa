/*
 * Explorer pane that shows the application directory as a Windows Forms tree hosted in WPF. The
 * tree has one project node, a node for each .vis or .vism file under it, and, under each .vis
 * file whose form is open, a node for each template. ManageFiles rebuilds the file level and
 * ManageTemplates then syncs the template level, and every refresh calls them in that order.
 * Refreshes happen on opening a directory, showing a form, closing a form and UpdateExplorer.
 * Double-click or Enter opens a file through the controller or selects a template, and a
 * right-click menu offers rename, copy and delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisTool;
using System.Security;
using TreeNode = System.Windows.Forms.TreeNode;
using System.Windows.Forms;
using System.Windows.Media;
using System.IO;
using System.ComponentModel;
using System.Linq.Expressions;
using uVisStudio.VisPropertyBox;

namespace uVisStudio.VisExplorer
{
    public partial class VisExplorer : System.Windows.Controls.UserControl
    {
        private Controller controller = Controller.Instance;
        private System.Windows.Forms.TreeView treeView;
        private System.Windows.Forms.ContextMenu contextMenu;
        
        public VisExplorer()
        {
            // Publishes this instance through StudioBase.Explorer as soon as it is constructed.
            StudioBase.Explorer = this;
            InitializeComponent();
            treeView = new System.Windows.Forms.TreeView();
            System.Windows.Forms.Integration.WindowsFormsHost host =
                new System.Windows.Forms.Integration.WindowsFormsHost
                {
                    Child = treeView,
                };
            Container.Content = host;
            // The nodes below refer to these three images by index 0, 1 and 2 in this order; the
            // tree defaults use 0 when a node is unselected and 1 when it is selected.
            ImageList imageList = new System.Windows.Forms.ImageList();
            imageList.Images.Add(Properties.Resources.NewFolderHS);
            imageList.Images.Add(Properties.Resources.openfolderHS);
            imageList.Images.Add(Properties.Resources.DocumentHS);
            treeView.ImageList = imageList;
            treeView.ImageIndex = 0;
            treeView.SelectedImageIndex = 1;
            // File and template handlers are both attached to each event. Each acts only when the
            // selected node is of its own type, so at most one does anything.
            treeView.NodeMouseDoubleClick += FileViewNodeMouseDoubleClick;
            treeView.NodeMouseDoubleClick += TemplateViewNodeMouseDoubleClick;
            treeView.KeyPress += FileViewKeyPress;
            treeView.KeyPress += TemplateViewKeyPress;

            contextMenu = new System.Windows.Forms.ContextMenu();
            contextMenu.Popup += ContextMenuPopup;
            treeView.ContextMenu = contextMenu;
            treeView.MouseDown += TreeViewMouseDown;
            VisExplorerMenu.DirectoryOpened += OnDirectoryOpened;
            VisEngine.ShowForm += OnShowForm;
        }

        public void UpdateExplorer()
        {
            ManageFiles();
            ManageTemplates();

            VisEngine.UpdateFormDirectories(null, null);
        }

        private void OnShowForm(object sender, DesignModeEventArgs e)
        {
            System.Windows.Forms.Form form = e.form;
            VisForm vf = (VisForm)form.Tag;
            // Removing before adding keeps a single subscription when the same form is shown more
            // than once.
            vf.FormClosed -= OnFormsClosed;
            vf.FormClosed += OnFormsClosed;
            ManageFiles();
            ManageTemplates();
        }

        private void OnDirectoryOpened(object sender, EventArgs e)
        {
            ManageFiles();
            ManageTemplates();
            // Nodes[0] exists here because ManageFiles adds the project node when the tree is
            // empty.
            treeView.Nodes[0].Expand();
        }

        private void OnFormsClosed(object sender, EventArgs eventArgs)
        {
            ManageFiles();
            ManageTemplates();
        }

        private void ManageFiles()
        {
            List<string> allfiles = Directory.GetFiles(VisEngine.ApplicationDirectory).ToList();
            // string.CompareTo gives culture-aware alphabetical order for the file nodes. The
            // filter then keeps .vis and .vism names in any letter case.
            allfiles.Sort((a, b) => a.CompareTo(b));
            IEnumerable<string> visfiles = allfiles.Where(x => x.ToUpper().EndsWith(".VIS") ||
                                                               x.ToUpper().EndsWith(".VISM"));
            // Appending a backslash makes FileInfo.Directory the application directory itself, so
            // its Name is the last folder name; a directory ending in \Demo gives Demo.
            string projectName = (new FileInfo(VisEngine.ApplicationDirectory + "\\")).Directory.Name;
            if (treeView.Nodes.Count == 0)
                treeView.Nodes.Add(new ProjectViewItem());
            ProjectViewItem project = (ProjectViewItem)treeView.Nodes[0];
            // The project node's text and images are reset only when the application directory has
            // changed.
            if (project.Directory != VisEngine.ApplicationDirectory)
            {
                project.Text = projectName;
                project.Directory = VisEngine.ApplicationDirectory;
                project.ImageIndex = 0;
                project.SelectedImageIndex = 1;
            }

            // Clearing first means the lookup below only finds nodes added in this loop. Each call
            // therefore rebuilds all file nodes and drops their template nodes, and
            // ManageTemplates adds them again.
            project.Nodes.Clear();
            foreach (string file in visfiles)
            {
                // The case-insensitive lookup skips a second path that differs only in letter
                // case.
                FileViewItem item = FindFileViewItem(file, project);
                if (item == null)
                {
                    item = new FileViewItem();
                    item.Text = System.IO.Path.GetFileName(file);
                    item.File = file;
                    item.ImageIndex = 2;
                    item.SelectedImageIndex = 2;
                    project.Nodes.Add(item);
                }
            }
        }

        private void ManageTemplates()
        {
            // Under each .vis file node, the templates of its form while a copy of it is open.
            foreach (FileViewItem item in treeView.Nodes[0].Nodes)
            {
                List<FormTemplate> clones;
                FormTemplate form = null;
                // Only .vis files have forms. The file name without extension is the key into
                // VisEngine.Forms, and the first non-null copy with open set supplies the
                // templates.
                if (System.IO.Path.GetExtension(item.File).ToUpper().Equals(".VIS") &&
                    VisEngine.Forms.TryGetValue(System.IO.Path.GetFileNameWithoutExtension(item.File), out clones))
                    form = clones.Find(f => f != null && f.open);
                if (form == null)
                {
                    item.RemoveTemplates();
                    continue;
                }
                // ToList takes a snapshot because RemoveTemplate changes Templates while the loop
                // runs.
                foreach (Template template in item.Templates.ToList())
                    if (!form.Templates.ContainsValue(template))
                        item.RemoveTemplate(template);
                // Templates of the form not yet shown are appended, so after both loops the child
                // nodes follow form.Templates.
                foreach (Template template in form.Templates.Values)
                    if (!item.ContainsTemplate(template))
                        item.AddTemplate(template);
            }
        }

        private FileViewItem FindFileViewItem(string file, ProjectViewItem project)
        {
            foreach (FileViewItem item in project.Nodes)
            {
                // Both paths are upper-cased, so the match ignores letter case.
                string f = item.File.ToUpper();
                if (f.Equals(file.ToUpper()))
                {
                    return item;
                }
            }
            return null;
        }

        private void TreeViewMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                // Right-clicking a node selects it first, so the menu actions act on that node.
                // Right-clicking empty space keeps the previous selection.
                TreeNode focused = treeView.GetNodeAt(e.X, e.Y);
                if (focused != null)
                {
                    treeView.SelectedNode = focused;
                }
                contextMenu.Show(treeView, new System.Drawing.Point(e.X, e.Y));
            }
        }

        private void ContextMenuPopup(object sender, EventArgs e)
        {
            // The menu is rebuilt on each popup with the same three items.
            contextMenu.MenuItems.Clear();
            System.Windows.Forms.MenuItem renameItem = new System.Windows.Forms.MenuItem("Rename", RenameItemClick);
            System.Windows.Forms.MenuItem copyItem = new System.Windows.Forms.MenuItem("Copy", CopyItemClick);
            System.Windows.Forms.MenuItem deleteItem = new System.Windows.Forms.MenuItem("Delete", DeleteItemClick);
            contextMenu.MenuItems.Add(renameItem);
            contextMenu.MenuItems.Add(copyItem);
            contextMenu.MenuItems.Add(deleteItem);
        }

        private void FileViewKeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            // Enter arrives as '\r'. Handled is set only when a file node was acted on, leaving
            // the key to the template handler otherwise.
            if (e.KeyChar == '\r')
            {
                FileViewItem fileItem = treeView.SelectedNode as FileViewItem;
                if (fileItem != null)
                {
                    string file = fileItem.File;
                    controller.OpenFile(file);
                    treeView.Focus();
                    e.Handled = true;
                }
            }
        }

        private void TemplateViewKeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                TemplateViewItem node = treeView.SelectedNode as TemplateViewItem;
                if (node != null)
                {
                    Template template = node.Template;
                    TemplateHandler.SelectTemplate(template);
                    treeView.Focus();
                    e.Handled = true;
                }
            }
        }

        private void FileViewNodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Reads the selected node rather than e.Node, and does nothing for other node types.
            FileViewItem item = treeView.SelectedNode as FileViewItem;
            if (item != null)
            {
                string file = item.File;
                controller.OpenFile(file);
                treeView.Focus();
            }
        }

        private void TemplateViewNodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TemplateViewItem item = treeView.SelectedNode as TemplateViewItem;
            if (item != null)
            {
                Template template = item.Template;
                TemplateHandler.SelectTemplate(template);
                treeView.Focus();
            }
        }

        private void RenameItemClick(object sender, EventArgs eventArgs)
        {
            FileViewItem item = treeView.SelectedNode as FileViewItem;
            if (item == null)
                return;

            RenameFileDialog renameDialog = new RenameFileDialog();

            renameDialog.Title = "Rename file";

            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.PrimaryScreen;
            int screenHeight = screen.Bounds.Height;
            int screenWidth = screen.Bounds.Width;
            // Centres the dialog on the primary screen using the screen bounds and the dialog's
            // Width and Height.
            renameDialog.Left = (screenWidth - renameDialog.Width) / 2;
            renameDialog.Top = (screenHeight - renameDialog.Height) / 2;

            renameDialog.ResizeMode = ResizeMode.NoResize;

            renameDialog.SetFile(item.File);
            // ShowDialog blocks until the dialog closes; the tree is not refreshed in this method.
            renameDialog.ShowDialog();
        }

        private void CopyItemClick(object sender, EventArgs eventArgs)
        {
            FileViewItem item = treeView.SelectedNode as FileViewItem;
            if (item != null)
            {
                controller.CopyFile(item.File);
            }
            else
            {
                TemplateViewItem titem = treeView.SelectedNode as TemplateViewItem;
                if (titem != null)
                {
                }
            }
        }

        private void DeleteItemClick(object sender, EventArgs eventArgs)
        {
            FileViewItem item = treeView.SelectedNode as FileViewItem;
            if (item != null)
            {
                controller.DeleteFile(item.File);
            }
            else
            {
                TemplateViewItem titem = treeView.SelectedNode as TemplateViewItem;
                if (titem != null)
                {
                    Template template = titem.Template;
                    // A template node is deleted by passing a one-element list to DeleteTemplates.
                    controller.DeleteTemplates(new List<Template> { template });
                }
            }
        }
    }

    /// <summary>
    /// Tree node that carries the Template it stands for; selection, double-click and delete read
    /// it.
    /// </summary>
    public class TemplateViewItem : TreeNode
    {
        public Template Template { get; set; }
    }

    /// <summary>
    /// Tree node for one file that keeps the Templates list and its child TemplateViewItem nodes in
    /// step. ContainsTemplate reads the list, and AddTemplate, RemoveTemplate and RemoveTemplates
    /// change both the list and the children.
    /// </summary>
    public class FileViewItem : TreeNode
    {
        public string File { get; set; }
        public List<Template> Templates = new List<Template>();
        public bool ContainsTemplate(Template template)
        {
            return Templates.Contains(template);
        }
        public void AddTemplate(Template template)
        {
            Templates.Add(template);
            TemplateViewItem node = new TemplateViewItem();
            node.ImageIndex = 2;
            node.SelectedImageIndex = 2;
            node.Text = template.Name;
            node.Template = template;
            Nodes.Add(node);
        }
        public void RemoveTemplate(Template template)
        {
            Templates.Remove(template);
            for (int i = 0; i < Nodes.Count; i++)
            {
                // Every child node is cast to TemplateViewItem; AddTemplate creates children of
                // that type.
                TemplateViewItem item = (TemplateViewItem)Nodes[i];
                if (item.Template.Equals(template))
                {
                    Nodes.Remove(item);
                }
            }
        }
        public void RemoveTemplates()
        {
            Templates.Clear();
            Nodes.Clear();
        }
    }

    /// <summary>
    /// Root node; Directory records the application directory it was last set to, which ManageFiles
    /// compares to detect a change.
    /// </summary>
    public class ProjectViewItem : TreeNode
    {
        public string Directory { get; set; }
    }
}
