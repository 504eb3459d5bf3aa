using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using VisTool;

namespace uVisStudio.VisPropertyBox
{
    /// <summary>
    /// A group of lines in a property box (Common, Special, EventHandler, Designer ...): a header
    /// with the category's icon from the Icons folder, then its lines.
    /// </summary>
    public class Category : Expander
    {
        public List<PropertyGridLine> Properties = new List<PropertyGridLine>();
        readonly StackPanel lines = new StackPanel();

        public Category(string name, string icon)
        {
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            string iconPath = VisEngine.ProgramDirectory + "\\Icons\\" + icon;
            if (icon != "" && File.Exists(iconPath))
                header.Children.Add(new Image { Source = new BitmapImage(new Uri(iconPath)), Width = 16, Height = 16 });
            header.Children.Add(new TextBlock { Text = name, Margin = new System.Windows.Thickness(4, 0, 0, 0) });
            Header = header;
            Content = lines;
            IsExpanded = true;
        }

        public void Add(PropertyGridLine line)
        {
            Properties.Add(line);
            lines.Children.Add(line);
        }
    }
}
