using System.Collections.Generic;
using System.Linq;
using VisTool;
using uVisStudio.VisDesigner;

namespace uVisStudio.VisPropertyBox
{
    /// <summary>
    /// The open property boxes, one per selected template, in the studio window's property area.
    /// </summary>
    public static class PropertyBoxManager
    {
        public static List<StudioGrid> StudioGrids = new List<StudioGrid>();

        public static StudioGrid FindStudioGrid(Template template)
        {
            return StudioGrids.Find(g => g.Grid.Template == template);
        }

        /// <summary>
        /// Shows the template (and the instance, when one is given, else the one the box showed of
        /// it) in the given box, else in its own box; a new box replaces those of the templates
        /// that are no longer selected.
        /// </summary>
        public static void ShowPropertyBox(Template template, VisComponent instance, StudioGrid grid)
        {
            if (grid == null) grid = FindStudioGrid(template);
            if (grid == null)
            {
                foreach (StudioGrid old in StudioGrids.Where(g => !SelectionBox.selections.ContainsKey(g.Grid.Template)).ToList())
                    Close(old);
                grid = new StudioGrid();
                StudioGrids.Add(grid);
                StudioBase.Studio.propertyBoxArea.Children.Insert(0, grid.Frame);
            }
            VisComponent shown = grid.Grid.Instance;
            grid.Show(template, instance ?? (shown != null && shown.tpl == template ? shown : null));
        }

        static void Close(StudioGrid grid)
        {
            StudioGrids.Remove(grid);
            StudioBase.Studio.propertyBoxArea.Children.Remove(grid.Frame);
        }

        /// <summary>
        /// After an edit: boxes of templates that are gone close; the others build their lines again
        /// (rebuild, when properties came or went) or show their formulas and values again.
        /// </summary>
        public static void UpdateAllGrids(bool rebuild)
        {
            foreach (StudioGrid grid in StudioGrids.ToList())
            {
                Template tpl = grid.Grid.Template, now;
                if (tpl == null || !VisEngine.Forms.ContainsKey(tpl.FormTpl.Name) || !tpl.FormTpl.Templates.TryGetValue(tpl.Name, out now) || now != tpl)
                    Close(grid);
                else if (rebuild)
                    grid.Show(tpl, grid.Grid.Instance);
                else
                    grid.Grid.Refresh();
            }
        }

        /// <summary>Shows the property's formula again, with its errors, in every line that edits it.</summary>
        public static void UpdateRichText(TplProperty property)
        {
            foreach (PropertyGridLine line in Lines().Where(l => l.Property.TemplateProperty == property))
            {
                line.SetRichTextFormula(property.Formula, property, -1);
                line.HighlightErrors();
            }
        }

        /// <summary>Opens the box of the error's template and puts the cursor on the error in its property's line.</summary>
        public static void ShowError(Error error)
        {
            if (error.tpl == null) return;
            if (FindStudioGrid(error.tpl) == null) ShowPropertyBox(error.tpl, null, null);
            foreach (PropertyGridLine line in Lines().Where(l => l.Property.TemplateProperty == error.tplProp))
                line.Select(error);
        }

        static IEnumerable<PropertyGridLine> Lines()
        {
            return StudioGrids.SelectMany(g => g.Grid.Categories).SelectMany(c => c.Properties);
        }
    }
}
