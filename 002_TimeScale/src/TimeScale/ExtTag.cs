/*
 * Draws vertical guide lines down a container canvas at every large and small tag position of a
 * time scale's intervals. The component has zero size and a low z order, so it only serves as a
 * hook for Paint on that canvas. Pen colour, width and dash style come from the time scale's
 * extended-tag settings on each paint.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using VisTool;

namespace TimeScale
{
	public class ExtTag : VisComponent
	{
		/// <summary>
		/// The ContainerComponent onto which the ExtTick is created.
		/// </summary>
		ContainerComponent extTickCanvas;
		/// <summary>
		/// The TimeScale the ExtTick belongs to.
		/// </summary>
		HTimeScale timeScale;
		public ExtTag(ContainerComponent extTickCanvas, HTimeScale timeScale)
		{
			this.tpl = extTickCanvas.tpl;
			this.propertyValues = timeScale.propertyValues;
			this.Anonymous = true;
			this.zOrder = -10;	//Draw the extended ticks before all other components
			this.extTickCanvas = extTickCanvas;
			this.timeScale = timeScale;
			this.top = 0;
			this.left = 0;
			this.height = 0;
			this.width = 0;
			AddToCanvas(extTickCanvas);
		}
		public override void Paint(PaintEventArgs e)
		{
			Rectangle r = e.ClipRectangle;
			e.Graphics.SmoothingMode = SmoothingMode.HighSpeed;
			Pen pLarge = new Pen(timeScale.extLargeTagColor);
			pLarge.Width = PhyS(timeScale.extLargeTagWeight);
			pLarge.DashStyle = timeScale.extLargeTagStyle;
			Pen pSmall = new Pen(timeScale.extSmallTagColor);
			pSmall.Width = PhyS(timeScale.extSmallTagWeight);
			pSmall.DashStyle = timeScale.extSmallTagStyle;
			//Calculate the largest height.
			int height = PhyS(Math.Max(this.canvas.height, this.canvas.virtualHeight + this.canvas.paddingBottom));
			int x;
			Tag tag;
			// A weight of zero or less turns the large lines off.
			if (timeScale.extLargeTagWeight > 0)
			{
				foreach (Interval interval in timeScale.Intervals)
				{
					// Stops before the last large tag, the one Interval adds at toPx for toTime.
					for (int i = 0; i < interval.largeTags.Count - 1; i++)
					{
						tag = interval.largeTags[i];
						x = RelativeX(tag.pixel);
						// Skips lines clearly outside the clip rectangle: with width 2, x 105 and
						// clip 0 to 100, 105 minus 2 exceeds 100.
						if (x + pLarge.Width < r.X || x - pLarge.Width > r.Right)
							continue;
						e.Graphics.DrawLine(pLarge, x, RelativeY(0), x, RelativeY(height));
					}
				}
			}
			if (timeScale.extSmallTagWeight > 0)
			{
				foreach (Interval interval in timeScale.Intervals)
				{
					for (int i = 0; i < interval.smallTags.Count; i++)
					{
						tag = interval.smallTags[i];
						x = RelativeX(tag.pixel);
						if (x + pSmall.Width < r.X || x - pSmall.Width > r.Right)
							continue;
						e.Graphics.DrawLine(pSmall, x, RelativeY(0), x, RelativeY(height));
					}
				}
			}
			pLarge.Dispose();
			pSmall.Dispose();
		}
	}
}
