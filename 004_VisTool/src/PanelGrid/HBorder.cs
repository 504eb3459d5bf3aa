/*
 * A thin draggable strip that lets the user change the height of one row of a PanelGrid by
 * dragging. setPos lays the strip across the grid's full width, starting 3 units above a given y.
 * A drag runs MouseEnter (cursor), then MouseMove for each step, then MouseUp. Each MouseMove adds
 * the vertical mouse delta to the row height and writes it into both the grid's rowHeights cache
 * and its RowHeights property entry. It then has the grid recompute and repaint and raises
 * BordersChanging. MouseUp raises BordersChanged only when a move actually happened.
 */
using System;
using VisTool;
using System.Drawing;

namespace PanelGrid
{
    public class HBorder : VisComponent
    {
        private PanelGrid panelGrid;
        private int iRow;

        /// <summary>
        /// Borrows the grid's template and property values so the strip works on the grid's data.
        /// It sits one z-order level above the grid.
        /// </summary>
        public HBorder(PanelGrid panelGrid, int iRow)
        {
            tpl = panelGrid.tpl;
            propertyValues = panelGrid.propertyValues;
            Anonymous = true;
            this.panelGrid = panelGrid;
            this.iRow = iRow;
            visible = true;
            zOrder = panelGrid.ZOrder + 1;
            movable = true;
        }

        public void setPos(int pos)
        {
            // Example: pos 120 with BorderWeight 2 gives top 117, height 6 and bottom 123. With
            // BorderWeight 10 the height is 10, so the strip spans 117 to 127.
            top = pos - 3;
            height = Math.Max(6, panelGrid.BorderWeight);
            bottom = top + height;
            left = panelGrid.Left;
            width = panelGrid.Width;
            right = left + width;
        }

        public override void MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Moving is raised elsewhere when a press starts. With no press this is only a hover,
            // and nothing changes.
            if (Moving == Move.No)
                return;

            Moving = Move.Moved;
            canvas.GuiInstance.Capture = true;
            // A row whose height expression is not initialised cannot be resized. Moving is
            // already Moved at this point, so MouseUp will still raise BordersChanged.
            if (!panelGrid.rowExpressions.expressions[iRow].Init)
                return;

            // Logical distance from the last recorded mouse y. Example: recorded 200, now 205
            // gives +5.
            int addToHeight = LogicalY(e.Y) - LogS(SystemItems.MouseY);
            // A move that would shrink the row below minCellHeight is dropped. The mouse position
            // is not recorded in that case, so the next delta is still measured from the last
            // accepted point.
            if (panelGrid.rowHeights[iRow] + addToHeight < panelGrid.minCellHeight)
                return;
            int oldPanelHeight = panelGrid.height;
            top = top + addToHeight;
            // The cache and the property entry are both updated so they agree.
            int rowHeight = (panelGrid.rowHeights[iRow] += addToHeight);
            CmpProp[] heightProps = panelGrid.propertyValues[PanelGrid.RowHeightsID].Value as CmpProp[];
            heightProps[iRow].Value = rowHeight;
            // Clearing heightsUpdated before ComponentUpdated makes the grid recompute its row
            // layout.
            panelGrid.heightsUpdated = false;
            panelGrid.ComponentUpdated();
            // Keeps the larger of the old and new grid heights, so shrinking also repaints the
            // area the grid used to cover.
            if (panelGrid.height > oldPanelHeight)
                oldPanelHeight = panelGrid.height;
			// Physical pixel rectangle around the whole grid, padded by one border weight on each
			// side.
			panelGrid.Canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(panelGrid.left) - PhyS(panelGrid.borderWeight),
                RelativeY(panelGrid.top) - PhyS(panelGrid.borderWeight), PhyS(panelGrid.width) + 2 * PhyS(panelGrid.borderWeight),
                PhyS(oldPanelHeight + 2 * panelGrid.borderWeight)));
            // Records the mouse position only after the delta is applied, so the next move is
            // measured from here.
            updateMouseVariables(e);
            panelGrid.ExecuteHandler("BordersChanging", true);
        }

        public override void MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (Moving == Move.Moved)
            {
                panelGrid.ExecuteHandler("BordersChanged", true);
            }
            Moving = Move.No;
            canvas.GuiInstance.Capture = false;
        }

        public override void MouseEnter(object sender, System.EventArgs e)
        {
            if (panelGrid.rowExpressions.expressions[iRow].Init)
                canvas.GuiInstance.Cursor = System.Windows.Forms.Cursors.HSplit;
        }

        public override void MouseLeave(object sender, System.EventArgs e)
        {
            canvas.GuiInstance.Cursor = System.Windows.Forms.Cursors.Arrow;
            Moving = Move.No;
        }
    }
}
