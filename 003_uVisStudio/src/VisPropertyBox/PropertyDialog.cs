/*
 * Opens a separate window on one property line's formula, starting from the line's rich text. OK
 * writes the edited text back into the line and commits it. Cancel, or Escape through IsCancel,
 * closes the window without touching the line.
 */
using System.Windows;
using System.Windows.Controls;

namespace uVisStudio.VisPropertyBox
{
    /// <summary>
    /// A window to edit a long formula of a property line (F2, F3 in the formula editor): the text
    /// in the given font size; OK puts it back in the line and commits it.
    /// </summary>
    public class PropertyDialog : Window
    {
        readonly PropertyGridLine line;
        readonly TextBox editor;

        public PropertyDialog(PropertyGridLine line, double size)
        {
            this.line = line;
            // The title is the template's name, a dot, and the name shown in the line's name
            // editor.
            Title = line.Property.Template.Name + "." + line.nameEditor.Text;
            Width = 600;
            Height = 300;
            // The size arrives in points and WPF measures in units of 1/96 inch, so it is scaled
            // by 96/72: 9 points become 12 units. The text box is read-only when the property's
            // attribute says so.
            editor = new TextBox
            {
                Text = line.GetRichText(),
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontSize = size * 96 / 72,
                IsReadOnly = line.Property.attr.ReadOnly
            };
            Button ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(4), IsDefault = false };
            Button cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(4), IsCancel = true };
            ok.Click += OkClick;
            cancel.Click += (s, e) => Close();
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            DockPanel panel = new DockPanel();
            // The buttons are docked at the bottom first; the editor, added last, fills the rest
            // of the panel.
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(editor);
            Content = panel;
        }

        void OkClick(object sender, RoutedEventArgs e)
        {
            // The text is put into the line before Commit, so the commit works on the edited
            // formula.
            line.SetRichTextFormula(editor.Text, line.Property.TemplateProperty, -1);
            line.Commit(true);
            Close();
        }
    }
}
