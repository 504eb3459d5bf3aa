using System.Windows.Controls;

namespace uVisStudio.VisPropertyBox
{
    /// <summary>
    /// The frame of one property box in the studio's property area: a title (form and template
    /// name) over its PropertyBoxTemplate.
    /// </summary>
    public class StudioGrid : GroupBox
    {
        public PropertyBoxTemplate Grid = new PropertyBoxTemplate();

        public StudioGrid()
        {
            Content = Grid;
        }

        public void Show(VisTool.Template template, VisTool.VisComponent instance)
        {
            Header = template.FormTpl.Name + (template is VisTool.FormTemplate ? "" : "." + template.Name);
            Grid.Show(template, instance);
        }
    }
}
