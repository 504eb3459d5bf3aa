using System.Windows.Controls;

namespace uVisStudio.VisPropertyBox
{
    /// <summary>
    /// One property box of the studio's property area: its PropertyBoxTemplate in a frame titled
    /// with the form and template name. A plain class, so that the selection events that carry it
    /// (InstanceEventArgs) load without WPF.
    /// </summary>
    public class StudioGrid
    {
        public PropertyBoxTemplate Grid = new PropertyBoxTemplate();
        public GroupBox Frame = new GroupBox();

        public StudioGrid()
        {
            Frame.Content = Grid;
        }

        public void Show(VisTool.Template template, VisTool.VisComponent instance)
        {
            Frame.Header = template.FormTpl.Name + (template is VisTool.FormTemplate ? "" : "." + template.Name);
            Grid.Show(template, instance);
        }
    }
}
