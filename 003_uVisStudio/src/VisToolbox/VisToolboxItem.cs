using System;
using System.Collections.Generic;
using System.Linq;
using VisTool;

namespace uVisStudio.VisToolbox
{
    /// <summary>
    /// A component type of the toolbox. At most one is selected (SelectedTool): the next press on
    /// a form draws a template of it (HookNeutralState, HookCreateState), which deselects it.
    /// </summary>
    public class VisToolboxItem
    {
        public static VisToolboxItem SelectedTool;
        public static bool IsOneSelected { get { return SelectedTool != null; } }
        /// <summary>Raised when SelectedTool changes, so the toolbox shows it.</summary>
        public static event EventHandler SelectionChanged;

        public ComponentInfo ComponentInfo;

        public VisToolboxItem(ComponentInfo componentInfo)
        {
            ComponentInfo = componentInfo;
        }

        /// <summary>The catalogue's components that show in the toolbox, by toolbox category, then by name.</summary>
        public static List<VisToolboxItem> Catalogue()
        {
            return VisEngine.ComponentByName.Values
                .Where(ci => ci.ClassAttribute != null && ci.ClassAttribute.ShowInToolbox)
                .OrderBy(ci => ci.ClassAttribute.ToolboxCategory).ThenBy(ci => ci.Type.Name)
                .Select(ci => new VisToolboxItem(ci)).ToList();
        }

        /// <summary>Selects this item, or deselects it when it is the selected one.</summary>
        public void Select()
        {
            SelectedTool = SelectedTool == this ? null : this;
            if (SelectionChanged != null) SelectionChanged(null, EventArgs.Empty);
        }

        public static void Deselect()
        {
            SelectedTool = null;
            if (SelectionChanged != null) SelectionChanged(null, EventArgs.Empty);
        }
    }
}
