using System.Data;

namespace VisTool
{
    /// <summary>A scrollable area on a form or another canvas; components placed on it scroll and clip with it.</summary>
    [VisClassAtt(ToolboxCategory = "Container", ShortHelp = "A scrollable area holding components", Icon = "canvas.png")]
    public class Canvas : ContainerComponent
    {
        public Canvas(int targetCount, DataRow row, Template tpl) : base(targetCount, row, tpl)
        {
        }
    }
}
