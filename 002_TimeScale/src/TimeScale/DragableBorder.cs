using System;
using VisTool;
using System.Drawing;
using System.Windows.Forms;

namespace TimeScale
{
	/// <summary>
	/// A DragableBorder object will take up space between two intervals. It can be dragged with the mouse to select between two different
	/// Intervals. DragableBorders can not be moved beyond the borderpixels of other DragableBorders.
	/// </summary>
	public class DragableBorder : VisComponent
	{
		/// <summary>
		/// The TimeScale this border belong to.
		/// </summary>
		HTimeScale timeScale;
		/// <summary>
		/// A border logically belonging to an interval between two borders. Interval of this border will be right of the border.
		/// </summary>
		int interval;
		/// <summary>
		/// interval is the index of the interval to the left of this border in borderPixels, and
		/// the border itself sits at borderPixels[interval + 1].
		/// </summary>
		public DragableBorder(int xPos, HTimeScale timeScale, int interval)
		{
			this.tpl = timeScale.tpl;
			this.propertyValues = timeScale.propertyValues;
			this.Anonymous = true;
			this.zOrder = timeScale.ZOrder + 1;
			this.timeScale = timeScale;
			this.interval = interval;
			this.top = timeScale.Top;
			// The border is 5 pixels wide, starting at xPos - 3, which places it roughly centred
			// on the border pixel.
			this.left = xPos - 3;	//We always make the border 5 pixels wide
			this.height = ((VisComponent)timeScale).height;
			this.width = 5;
			movable = true;
			AddToCanvas(timeScale.Canvas);
		}
		public override void MouseMove(object sender, MouseEventArgs e)
		{
			int bw = PhyS(borderWeight);
			if (Moving == VisComponent.Move.None)
				return;
			// Dragging is set from the first move after the mouse goes down. MouseUp fires
			// BordersChanged only when this state was reached.
			Moving = Move.Dragging; //While moving the border with the mouse, we don't want the actual screen position to change
			canvas.GuiInstance.Capture = true;
			// The drag is ignored until the pixel expression for this border has been evaluated.
			if (!this.timeScale.pixelExpressions.expressions[interval + 1].Init)
				return;
			//Keep border inside with 14 pixels distance to nearby borders:
			if (this.timeScale.borderPixels[interval] + this.timeScale.left > this.LogicalX(e.X) - 7)
				return;
			if (this.timeScale.borderPixels[interval + 2] + this.timeScale.left < this.LogicalX(e.X) + 7)
				return;
			this.Left = this.LogicalX(e.X) - 3;

			//Update borderpixels array and the property for the changed pixel value:
			int x = LogicalX(e.X) - timeScale.left;
			// The in-memory array and the stored property value are both updated, so that the next
			// property evaluation does not undo the drag.
			timeScale.borderPixels[interval + 1] = x;
			CmpProp[] borderPixels = timeScale.propertyValues[HTimeScale.BorderPixelsID].Value as CmpProp[];
			borderPixels[interval + 1].Value = x;
			//Recreate intervals around this changed interval
			timeScale.CreateIntervals();
			//Update screen with a minimal rectangle
			timeScale.Canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(timeScale.left) - bw / 2,
				RelativeY(timeScale.top - borderWeight / 2), PhyS(timeScale.width) + bw + 1,
				PhyS(((VisComponent)timeScale).height) + bw + 1));
			//Update the position and size variables for this drag view:
			base.updateMouseVariables(e);
			//Call handler of timescale which will be executed while the mouse is moving
			timeScale.ExecuteHandler("BordersChanging", true);
		}
		public override void MouseUp(object sender, MouseEventArgs e)
		{
			if (Moving == VisComponent.Move.Dragging)
			{
				timeScale.ExecuteHandler("BordersChanged", true);
			}
			Moving = Move.None; //If no movement was initiated, prevent this view from moving
			canvas.GuiInstance.Capture = false;
		}
		public override void MouseEnter(object sender, EventArgs e)
		{
			canvas.GuiInstance.Cursor = System.Windows.Forms.Cursors.VSplit;
		}
		public override void MouseLeave(object sender, EventArgs e)
		{
			canvas.GuiInstance.Cursor = System.Windows.Forms.Cursors.Arrow;
			// Leaving the border ends the drag; a drag that moved the border reports it as MouseUp does.
			if (Moving == VisComponent.Move.Dragging)
				timeScale.ExecuteHandler("BordersChanged", true);
			Moving = Move.None;
		}
	}
}
