/*
 * Reports a canvas size large enough to reach the farthest right and bottom edge of any child,
 * measured from its Left and Top offsets, plus a margin of 10.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace uVisStudio.VisDatamap
{
    /// <summary>
    /// Canvas that calculates the necessary size of its Children.
    /// http://msdn.microsoft.com/en-us/library/system.windows.controls.canvas.aspx
    /// </summary>
    public class DesignerCanvas : Canvas
    {
        protected override Size MeasureOverride(Size constraint)
        {
            Size size = new Size();
            foreach (UIElement element in Children)
            {
                double left = GetLeft(element);
                double top = GetTop(element);
                // An unset Left or Top reads as NaN and is treated as 0.
                left = double.IsNaN(left) ? 0 : left;
                top = double.IsNaN(top) ? 0 : top;
                element.Measure(constraint);
                Size desiredSize = element.DesiredSize;
                if (!(double.IsNaN(desiredSize.Width) || double.IsNaN(desiredSize.Height)))
                {
                    // Example: a child at left 30 with desired width 100 raises the width to at
                    // least 130, so 140 after the margin.
                    size.Width = Math.Max(size.Width, left + desiredSize.Width);
                    size.Height = Math.Max(size.Height, top + desiredSize.Height);
                }
            }
            // add margin 
            size.Width += 10;
            size.Height += 10;
            return size;
        }
    }
}
