/*
 * A thin draggable strip that lets the user change the width of one column of a PanelGrid by
 * dragging. setPos lays the strip over the grid's full height, starting 3 units left of a given x.
 * While a press is active, MouseMove adds the horizontal mouse delta to the column width and
 * stores it in both the grid's columnWidths cache and its ColumnWidths property entry. It then
 * marks widths as stale, has the grid recompute, repaints the grid area and raises
 * BordersChanging. MouseUp raises BordersChanged only if something moved and releases the mouse
 * capture.
 */
using System;
using VisTool;

namespace PanelGrid
{
    public class VBorder : VisComponent
    {
        private PanelGrid panelGrid;
        private int iColumn;

        /// <summary>
        /// Shares the grid's template and property values and sits one z-order level above the
        /// grid.
        /// </summary>
        public VBorder(PanelGrid panelGrid, int iColumn)
        {
            tpl = panelGrid.tpl;
            propertyValues = panelGrid.propertyValues;
            Anonymous = true;
            this.panelGrid = panelGrid;
            this.iColumn = iColumn;
            visible = true;
            zOrder = panelGrid.ZOrder + 1;
            movable = true;
        }

        public void setPos(int pos)
        {
            // Example: pos 300 with BorderWeight 2 gives left 297 and width 6, so the strip runs
            // from 297 to 303.
            left = pos - 3;
            width = Math.Max(6, panelGrid.BorderWeight);
            right = left + width;
            top = panelGrid.Top;
            height = panelGrid.Height;
            bottom = top + height;
        }

        public override void MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (Moving == Move.No)
                return;

            Moving = Move.Moved;
            // A column whose width expression is not initialised stays fixed. Moving is already
            // Moved, so MouseUp still raises BordersChanged.
            if (!panelGrid.columnExpressions.expressions[iColumn].Init)
                return;

            // Difference between the logical mouse x and the last recorded MouseX. Example: 410
            // against 400 widens the column by 10.
            int addToWidth = LogicalX(e.X) - SystemItems.MouseX;
            // A move that would narrow the column below minCellWidth is dropped without recording
            // the mouse position.
            if (panelGrid.columnWidths[iColumn] + addToWidth < panelGrid.minCellWidth)
                return;
            int oldPanelWidth = panelGrid.width;
            Left = Left + addToWidth;
            int columnWidth = (panelGrid.columnWidths[iColumn] += addToWidth);
            CmpProp[] widthProps = panelGrid.propertyValues[PanelGrid.ColumnWidthsID].Value as CmpProp[];
            widthProps[iColumn].Value = columnWidth;
            // Clearing widthsUpdated before ComponentUpdated makes the grid recompute its column
            // layout.
            panelGrid.widthsUpdated = false;
            panelGrid.ComponentUpdated();
            // The larger of the old and new widths is repainted, so shrinking also clears the old
            // area.
            if (panelGrid.Width > oldPanelWidth)
                oldPanelWidth = panelGrid.width;
            panelGrid.Canvas.GuiInstance.Invalidate(new System.Drawing.Rectangle(RelativeX(panelGrid.left) - PhyS(panelGrid.borderWeight),
                RelativeY(panelGrid.top) - PhyS(panelGrid.borderWeight), PhyS(oldPanelWidth + 2 * panelGrid.borderWeight),
                PhyS(panelGrid.height + 2 * panelGrid.borderWeight)));
            // Recorded after applying the delta, so the next move is measured from here.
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
            if (panelGrid.columnExpressions.expressions[iColumn].Init)
                canvas.GuiInstance.Cursor = System.Windows.Forms.Cursors.VSplit;
        }

        public override void MouseLeave(object sender, System.EventArgs e)
        {
            canvas.GuiInstance.Cursor = System.Windows.Forms.Cursors.Arrow;
            Moving = Move.No;
        }
    }
}
