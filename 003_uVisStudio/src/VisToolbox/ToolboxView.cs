/*
 * Lists the catalogue's components as toggle buttons under bold category headings. Each button can
 * be clicked, which selects its component as the tool for the next press on a form, or dragged
 * onto a form. The buttons' checked states follow VisToolboxItem's selection through its
 * SelectionChanged event rather than their own toggling.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using VisTool;

namespace uVisStudio.VisToolbox
{
    /// <summary>
    /// The toolbox: a toggle button per catalogue component, under its toolbox category. A click
    /// selects the component for drawing on a form; a drag drops it on a form
    /// (FormInteraction.FormDragDrop reads the ComponentInfo).
    /// </summary>
    public class ToolboxView : StackPanel
    {
        Point dragStart;
        /// <summary>
        /// One hidden WinForms control, shared by every toolbox, serves only as the origin of
        /// drags.
        /// </summary>
        static readonly System.Windows.Forms.Control dragSource = new System.Windows.Forms.Control();

        public ToolboxView()
        {
            string category = null;
            foreach (VisToolboxItem item in VisToolboxItem.Catalogue())
            {
                VisClassAtt att = item.ComponentInfo.ClassAttribute;
                // Catalogue returns the items ordered by category, so adding a heading at each
                // change of category gives every category a single heading.
                if (att.ToolboxCategory != category)
                {
                    category = att.ToolboxCategory;
                    Children.Add(new TextBlock { Text = category, FontWeight = FontWeights.Bold, Margin = new Thickness(2, 4, 2, 2) });
                }
                StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
                string iconPath = VisEngine.ProgramDirectory + "\\Icons\\" + att.Icon;
                if (att.Icon != "" && File.Exists(iconPath))
                    content.Children.Add(new Image { Source = new BitmapImage(new Uri(iconPath)), Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) });
                content.Children.Add(new TextBlock { Text = item.ComponentInfo.Type.Name });
                ToggleButton button = new ToggleButton { Content = content, Tag = item, ToolTip = att.LongHelp ?? att.ShortHelp, HorizontalContentAlignment = HorizontalAlignment.Left };
                button.Click += (s, e) => item.Select();
                // The press point is kept to measure how far the mouse moves before a drag begins.
                button.PreviewMouseLeftButtonDown += (s, e) => dragStart = e.GetPosition(this);
                button.PreviewMouseMove += ButtonMouseMove;
                Children.Add(button);
            }
            VisToolboxItem.SelectionChanged += (s, e) =>
            {
                // A click flips the toggle's own IsChecked; this handler then resets every button
                // so that only the one whose item is the selected tool stays checked, and none
                // after a deselect.
                foreach (UIElement child in Children)
                    if (child is ToggleButton)
                        ((ToggleButton)child).IsChecked = ((ToggleButton)child).Tag == VisToolboxItem.SelectedTool;
            };
        }

        void ButtonMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while the left button is down and once the move reaches the
            // system's minimum drag distance on either axis; smaller moves are left to the click.
            Vector moved = e.GetPosition(this) - dragStart;
            if (e.LeftButton != MouseButtonState.Pressed || (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance))
                return;
            VisToolboxItem item = (VisToolboxItem)((FrameworkElement)sender).Tag;
            // Deselecting first keeps a tool chosen by an earlier click from also drawing a
            // template on the next press on a form.
            VisToolboxItem.Deselect();
            // The drag runs through WinForms, as the forms it drops on are WinForms: their
            // DragEnter and DragDrop then get the ComponentInfo itself.
            dragSource.DoDragDrop(new System.Windows.Forms.DataObject(typeof(ComponentInfo).FullName, item.ComponentInfo), System.Windows.Forms.DragDropEffects.Copy);
        }
    }
}
