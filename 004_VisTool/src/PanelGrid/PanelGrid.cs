/*
 * Lays out a grid of child canvases whose column widths and row heights come from two list-valued
 * template properties, and draws borders between and around them. The ColumnWidths and RowHeights
 * getters evaluate those lists once per cycle and raise each entry to the minimum cell size.
 * createCells then resizes the cell, VBorder and HBorder arrays to the number of expressions,
 * keeping objects that still fit and disposing the surplus. The Width, Height, Right and Bottom
 * getters derive the grid's extent from those sums, ComponentUpdated positions every cell and
 * border, and ResetUpdated clears the per-cycle flags so the next cycle recomputes all of it. Each
 * PanelCell shares the grid's property values and reports a formula naming its column and row.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using VisTool;

namespace PanelGrid
{
    /// <summary>
    /// Registered as a toolbox control; cells are addressed as [column, row] throughout, with the
    /// column always as the first array index.
    /// </summary>
    [VisClassAtt(ToolboxCategory = "Control", ShortHelp = "Grid of n*m cells (canvases)", Icon = "panelgrid.bmp")]
    public class PanelGrid : VisComponent
    {
        /// <summary>
        /// These static indices are not assigned in this class; every getter below uses them to
        /// index both propertyValues and tpl.valPropArray.
        /// </summary>
        public static int ColumnWidthsID, RowHeightsID,
                          MinCellWidthID,
                          MinCellHeightID;
        /// <summary>
        /// Backing fields for MinCellWidth and MinCellHeight, which the ColumnWidths and RowHeights
        /// getters use as the floor for each entry.
        /// </summary>
        public int minCellWidth, minCellHeight;


        /// <summary>
        /// Starts as 0 by 0, so Dispose, ResetUpdated and ComponentUpdated loop zero times until
        /// createCells first builds cells.
        /// </summary>
        public PanelCell[,] panelCells = new PanelCell[0, 0];
        /// <summary>
        /// Kept equal to the dimensions of panelCells, because createCells replaces the array and
        /// these counts together at its end.
        /// </summary>
        public int columns = 0, rows = 0;
        /// <summary>
        /// Their expression counts decide how many rows and columns exist; createCells takes them
        /// from the template or builds two-element defaults.
        /// </summary>
        public ExpressionList rowExpressions = null, columnExpressions = null;
        /// <summary>
        /// One border per column and one per row, each placed after its cell, so the array lengths
        /// match columns and rows.
        /// </summary>
        public VBorder[] vBorders = new VBorder[0];
        public HBorder[] hBorders = new HBorder[0];

        public PanelGrid(int targetCount, System.Data.DataRow row, Template tpl) : 
                        base(targetCount, row, tpl)
        { }

        /// <summary>
        /// Disposes each cell's GUI instance, relying on panelCells being exactly columns by rows.
        /// </summary>
        public override void Dispose()
        {
            for (int i = 0; i < columns; i++)
                for (int j = 0; j < rows; j++)
                    panelCells[i, j].GuiInstance.Dispose();
        }

        public override void ResetUpdated()
        {
            // Clearing these three flags makes the next cycle re-run createCells and re-sum the
            // widths and heights instead of returning early.
            cellsCreated = false;
            widthsUpdated = false;
            heightsUpdated = false;
            base.ResetUpdated();
            // Each cell's component dictionary is cleared and the cell is reset the same way as
            // the grid.
            foreach (Canvas cv in panelCells)
            {
                cv.dictComponents.Clear();
                cv.ResetUpdated();
            }
        }

        bool cellsCreated = false;
        /// <summary>
        /// Runs at most once per cycle. Only the number of row and column expressions is used here;
        /// the sizes themselves come from the RowHeights and ColumnWidths getters. If the template
        /// property is not an ExpressionList, a two-element default list is built, so the grid
        /// falls back to two rows and two columns.
        /// </summary>
        void createCells()
        {
            if (cellsCreated) return;
            // Set before the work is done, so any nested call during the rebuild returns at once.
            cellsCreated = true;

            int newColumns = 0, newRows = 0;

            TplProperty tprop = tpl.valPropArray[RowHeightsID];
            if (tprop.expr is ExpressionList)
                rowExpressions = (ExpressionList)tprop.expr;// The default computation in ColumnWidths and RowHeights has been overridden by design time code
            else
            {   rowExpressions = new ExpressionList();
                rowExpressions.Add(new Constant<int>(50));
                rowExpressions.Add(new Constant<int>(100));
            }
            tprop = tpl.valPropArray[ColumnWidthsID];
            if (tprop.expr is ExpressionList)
                columnExpressions = (ExpressionList)tprop.expr;// The default computation in ColumnWidths and RowHeights has been overridden by design time code
            else
            {   columnExpressions = new ExpressionList();
                columnExpressions.Add(new Constant<int>(100));
                columnExpressions.Add(new Constant<int>(200));
            }
            newRows = rowExpressions.expressions.Count;
            newColumns = columnExpressions.expressions.Count;
            // Same shape as before: existing cells and borders are kept as they are and nothing is
            // rebuilt.
            if (newRows == rows && newColumns == columns) return;

            // Cells inside both the old and the new shape are reused and the rest are created.
            // Example: going from 2 columns by 2 rows to 3 by 1 keeps [0,0] and [1,0], creates
            // [2,0], and the loop below disposes [0,1] and [1,1].
            PanelCell[,] newPanelCells = new PanelCell[newColumns, newRows];
            for (int i = 0; i < newColumns; i++)
                for (int j = 0; j < newRows; j++)
                    if (i < columns && j < rows)
                        newPanelCells[i, j] = panelCells[i, j];
                    else
                        newPanelCells[i, j] = new PanelCell(0, null, tpl, i, j, this);
            for (int i = 0; i < columns; i++)
                for (int j = 0; j < rows; j++)
                    if (i >= newColumns || j >= newRows)
                        panelCells[i, j].Dispose();
            // Borders follow the same keep-or-create rule by index, and those past the new counts
            // are disposed in the next two loops.
            VBorder[] newVBorders = new VBorder[newColumns];
            HBorder[] newHBorders = new HBorder[newRows];
            for (int i = 0; i < newColumns; i++)
                if (i < columns) newVBorders[i] = vBorders[i];
                else newVBorders[i] = new VBorder(this, i);
            for (int i = 0; i < newRows; i++)
                if (i < rows) newHBorders[i] = hBorders[i];
                else newHBorders[i] = new HBorder(this, i);
            for (int i = newColumns; i < columns; i++)
                vBorders[i].Dispose();
            for (int i = newRows; i < rows; i++)
                hBorders[i].Dispose();
            // Only when the grid shrinks, the area it currently covers, widened by the border
            // weight on every side, is invalidated on the parent canvas so removed cells and
            // borders are repainted away.
            if (newColumns < columns || newRows < rows) //Furthermore repaint itself
                Canvas.GuiInstance.Invalidate(new Rectangle(
                    RelativeX(left) - PhyS(borderWeight), RelativeY(top) - PhyS(borderWeight),
                    PhyS(width + 2 * borderWeight), PhyS(height + 2 * borderWeight)));
            // The fields are swapped only at the end, so every loop above reads the old dimensions
            // and arrays.
            rows = newRows;
            columns = newColumns;
            panelCells = newPanelCells;
            vBorders = newVBorders;
            hBorders = newHBorders;
        }

        /// <summary>
        /// Initial values match the property defaults "100, 200" and "50, 100", giving a 2 by 2
        /// layout before the first evaluation.
        /// </summary>
        public int[] columnWidths = new int[] { 100, 200 };
        public int[] rowHeights = new int[] { 50, 100 };
        /// <summary>
        /// Per-cycle guards so the grid's height and width are summed once per cycle; ResetUpdated
        /// clears them.
        /// </summary>
        public bool heightsUpdated = false;
        public bool widthsUpdated = false;
        /// <summary>
        /// Height is the sum of the row heights plus one border between each pair of rows. Example:
        /// rows 50 and 100 with BorderWeight 3 give 50 + 100 + 3 = 153, and Bottom becomes Top +
        /// 153.
        /// </summary>
        void updateHeights(int sourceID)
        {
            if (heightsUpdated) return;
            //unambiguous index of rowHeight:
            object o = RowHeights;
            // Reading RowHeights and BorderWeight through their getters forces both to be
            // evaluated, and the heights clamped, before the sum reads the rowHeights field.
            o = BorderWeight;
            // On an evaluation error the method returns without setting heightsUpdated, so a later
            // call runs the whole computation again.
            if (VisEngine.ExitNow != null) return;
            int h = 0;
            // Brings rows up to date with the expression count before the loop sums that many
            // entries.
            createCells();
            for (int j = 0; j < rows; j++)
                h += rowHeights[j];
            // Assigns through base and then marks Height and Bottom as Updated directly, rather
            // than through this class's getters, which would call updateHeights again.
            base.Height = h + (rows - 1) * BorderWeight; //Next: Set my own state to Updated
            propertyValues[HeightID].state = State.Updated;
            base.Bottom = base.Top + height;
            propertyValues[BottomID].state = State.Updated;
            heightsUpdated = true;
        }
        /// <summary>
        /// Same scheme for the horizontal axis: columns 100 and 200 with BorderWeight 3 give Width
        /// 303 and Right = Left + 303.
        /// </summary>
        void updateWidths(int sourceID)
        {
            if (widthsUpdated) return;
            //unambiguous index of columnWidth:
            object o = ColumnWidths;
            o = BorderWeight;
            if (VisEngine.ExitNow != null) return;
            int w = 0;
            createCells();
            for (int i = 0; i < columns; i++)
                w += columnWidths[i];
            base.Width = w + (columns - 1) * BorderWeight; //Next: Set my own state to Updated
            propertyValues[WidthID].state = State.Updated;
            base.Right = base.Left + width;
            propertyValues[RightID].state = State.Updated;
            widthsUpdated = true;
        }

        /// <summary>
        /// After the base update, cells are placed column by column; the running x and y offsets
        /// advance by the cell size plus borderWeight. Example: left 10, widths 100 and 200,
        /// borderWeight 3 put column 0 at 10..110 and column 1 at 113..313.
        /// </summary>
        public override void ComponentUpdated()
        {
            base.ComponentUpdated();
            createCells();// special that cannot be assigned in the SetColumnsRows or RowheightsSet event handlers but needs my overridden ComponentUpdated
            if (VisEngine.ExitNow != null) return;
            int vx = left;
            for (int i = 0; i < columns; i++)
            {
                int vy = top;
                for (int j = 0; j < rows; j++)
                {
                    PanelCell pc = panelCells[i, j];
                    pc.Left = vx;
                    pc.Width = columnWidths[i];
                    pc.Right = pc.left + pc.width;
                    pc.Top = vy;
                    pc.Height = rowHeights[j];
                    pc.Bottom = pc.top + pc.height;
                    vy += rowHeights[j] + borderWeight;
                    // Every cell takes the grid's back colour and is marked anonymous before being
                    // added to the grid's own canvas.
                    pc.backColor = backColor;
                    pc.Anonymous = true;
                    pc.AddToCanvas(Canvas);
                }
                vx += columnWidths[i] + borderWeight;
            }
            // Each vertical border is positioned from the right edge of its column's row-0 cell,
            // and each horizontal border from the bottom of its row's column-0 cell.
            for (int i = 0; i < columns; i++)
            {
                vBorders[i].setPos(panelCells[i, 0].right);
                vBorders[i].AddToCanvas(canvas);
            }
            for (int j = 0; j < rows; j++)
            {
                hBorders[j].setPos(panelCells[0, j].bottom);
                hBorders[j].AddToCanvas(canvas);
            }
        }

        /// <summary>
        /// Returns the canvas at (column, row), building the cells first if needed, or null if
        /// evaluation has signalled an exit. An index out of range logs a warning and is clamped to
        /// the nearest edge: with 3 columns, -1 becomes 0 and 5 becomes 2.
        /// </summary>
        [VisPropAtt(VisPropAtt.PropertyType.Method, null, ShowInitially = false, ShortHelp = "(c, r) The cell in column c, row r. Place a component in a cell like this: Canvas: Cell(0, 2)")]
        public Canvas Cell(int column, int row)
        {
            createCells();
            if (VisEngine.ExitNow != null) return null;
            if (column < 0 || column >= columns)
            {   ErrorLog.Log(ErrorMode.RunTime, Priority.Warning, VisEngine.curTemplate, VisEngine.curTplProp,
                            "Column index is " + column + ". Must be between 0 and " + (columns - 1), null, Index());
                column = column < 0 ? 0 : columns - 1;
            }
            if (row < 0 || row >= rows)
            {   ErrorLog.Log(ErrorMode.RunTime, Priority.Warning, VisEngine.curTemplate, VisEngine.curTplProp,
                            "Row index is " + row + ". Must be between 0 and " + (rows - 1), null, Index());
                row = row < 0 ? 0 : rows - 1;
            }
            return panelCells[column, row];
        }

        #region Own properties and methods

        #region Properties
        //
        // The basic idea is that you set the column widths and row heights directly from the design window (no initialization)
        //
        [VisPropAtt(VisPropAtt.PropertyType.Property, "100, 200", ShowInitially = true, Position = 1, ShortHelp = "Width of my columns excluding the borders. Example with three columns: 20, Form!Width-78, Init 50")]
        public int[] ColumnWidths
        {   get
            {   CmpProp prop = propertyValues[ColumnWidthsID];
                // Once the property has reached Init or later the cached array is returned
                // unchanged. Otherwise the template list is evaluated; an empty result falls back
                // to 100, 200, each entry converts with 100 as fallback, and any entry below
                // MinCellWidth is logged and raised to it. The array is reallocated only when the
                // count changes.
                if(prop.state>=State.Init) return columnWidths;
                TplProperty tplProp = tpl.valPropArray[ColumnWidthsID];
                object[] vals = toArray(EvalListProp(tplProp, prop));
                if (VisEngine.ExitNow != null) return null; //if error
                if(vals.Length<1) vals=new object[]{100,200};//Default columns when only "100" in TPL
                if (vals.Length != columnWidths.Length) columnWidths = new int[vals.Length];
                for(int i=0; i<columnWidths.Length; i++)
                {   columnWidths[i] = toInt32(vals[i], 100);
                    if (columnWidths[i] < MinCellWidth)
                    {   ErrorLog.Log(ErrorMode.RunTime, Priority.Warning, tpl, "ColumnWidths", "ColumnWidth is " + columnWidths[i] + ". Must be larger than " + minCellWidth,
                                        null, Index());
                        columnWidths[i] = minCellWidth;
                    }
                }
                if (VisEngine.ExitNow != null) return null; //if error
                // Assigning through the setter stores the adjusted array and calls SetUpdated on
                // the property entry.
                ColumnWidths = columnWidths;//Set final, adjusted value to value array on first call
                return columnWidths;
            }
            set { columnWidths = value; SetUpdated(ref propertyValues[ColumnWidthsID]); }
        }
        //
        // ... cont.in the same way with rowHeights 
        //
        [VisPropAtt(VisPropAtt.PropertyType.Property, "50, 100", ShowInitially = true, Position = 2, ShortHelp = "Height of my rows excluding the borders. Example with three rows: 20, Form!Height-100, Init 50")]
        public int[] RowHeights
        {   get
            {   CmpProp prop = propertyValues[RowHeightsID];
                // Same scheme as ColumnWidths, with 50, 100 as the empty-list default, 50 as the
                // conversion fallback and MinCellHeight as the floor.
                if(prop.state>=State.Init) return rowHeights;
                TplProperty tplProp = tpl.valPropArray[RowHeightsID];
                object[] vals = toArray(EvalListProp(tplProp, prop));
                if (VisEngine.ExitNow != null) return null; //if error
                if(vals.Length<1) vals=new object[]{50,100};//Default rows when only "50" in TPL
                if(vals.Length!=rowHeights.Length) rowHeights=new int[vals.Length];
                for(int i=0; i<rowHeights.Length; i++)
                {   rowHeights[i] = toInt32(vals[i], 50);
                    if (rowHeights[i] < MinCellHeight)
                    {   ErrorLog.Log(ErrorMode.RunTime, Priority.Warning, tpl, "RowHeights", "RowHeight is " + rowHeights[i] + ". Must be larger than " + minCellHeight,
                                        null, Index());
                        rowHeights[i] = minCellHeight;
                    }
                }
                RowHeights = rowHeights;//Set final, adjusted value in value array
                return rowHeights;
            }
            set { rowHeights = value; SetUpdated(ref propertyValues[RowHeightsID]); }
        }
        //
        // Other properties are ordinary
        //
        public override int borderWeightDefault
        {   get { return 3; } //Change this to the most frequent setting of the BorderWeight property in your app 
        }
        /// <summary>
        /// These three overrides only forward to the base members; they carry this grid's designer
        /// metadata.
        /// </summary>
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, ShortHelp = "Border thickness around my cells. Default: 3.", Position = 13)]
        public override int BorderWeight { get { return base.BorderWeight; } set { base.BorderWeight = value; } }
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, ShortHelp = "Border color of my cells. Default: Color.Black.", Position = 12)]
        public override System.Drawing.Color BorderColor { get { return base.BorderColor; } set { base.BorderColor = value; } }
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, ShortHelp = "Inner color of my cells.", Position = 11)]
        public override System.Drawing.Color BackColor { get { return base.BackColor; } set { base.BackColor = value; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, ShortHelp = "User cannot drag the columns smaller than this. Example: 4")]
        public int MinCellWidth
        {   get
            {   CmpProp prop = propertyValues[MinCellWidthID];
                // Evaluated once per cycle, with 4 passed both as the default and as the fallback
                // for toPosInt32.
                if(prop.state>=State.Init) return minCellWidth;
                MinCellWidth = toPosInt32(EvalProp(MinCellWidthID, 4), 4);
                return minCellWidth;
            }
            set { minCellWidth = value; SetUpdated(ref propertyValues[MinCellWidthID]); }
        }
        //         ... Analogous as for MinCellWidth
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, ShortHelp = "User cannot drag the rows smaller than this. Example: 4")]
        public int MinCellHeight
        {   get
            {   CmpProp prop = propertyValues[MinCellHeightID];
                if(prop.state>=State.Init) return minCellHeight;
                MinCellHeight = toPosInt32(EvalProp(MinCellHeightID, 4), 4);
                return minCellHeight;
            }
            set { minCellHeight = value; SetUpdated(ref propertyValues[MinCellHeightID]); }
        }
        //
        // These following properties must be extended to first call updateHeights and updateWidths
        //
        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' Sum of row heights and internal borders (automatic)", 
                                          PropertyCategory = "Common", ShowInitially = false, ReadOnly = true, Position = 7,
                                          ShortHelp = "Pixels from the top of the grid area inside the border to the bottom inside the border. Read-only.")]
        public override int Height { get { updateHeights(HeightID); return height; } }
        /// <summary>
        /// Height, Bottom, Width and Right each call updateHeights or updateWidths before returning
        /// the field, so reading any of them sizes the grid from its rows or columns; none of these
        /// overrides defines a setter.
        /// </summary>
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, LongHelp = "Number of pixels from my canvas top to my bottom inside the border.",
                                          PropertyCategory = "Common", ReadOnly = false, ShowInitially = false,
                                          ShortHelp = "Pixels from my canvas top to my bottom inside the border.", Position = 7)]
        public override int Bottom { get { updateHeights(BottomID); return bottom; } }
        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' Sum of column widths and internal borders (automatic)",
                                          PropertyCategory = "Common", ShowInitially = false, ReadOnly = true, Position = 6,
                                          ShortHelp = "Pixels from the left of the grid area inside the border to the right inside the border. Read-only.")]
        public override int Width { get { updateWidths(WidthID); return width; } }
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false, ShowInitially = false,
                                          ShortHelp = "Pixels from my canvas left to my right inside the border.", Position = 10)]
        public override int Right { get { updateWidths(RightID); return right; } }
        //
        // Eventhandler(s)
        //
        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = -9,
                        PropertyCategory = "EventHandler", ReadOnly = false,
                        ShortHelp = "Occurs when user has dragged a border.")]
        public void BordersChanged(object sender, EventArgs e)
        { ExecuteHandler("BordersChanged", true);
        }
        /// <summary>
        /// Both handlers pass their own name to ExecuteHandler, which DragableBorder-style drag
        /// code can also call by the same names.
        /// </summary>
        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = -10,
                        PropertyCategory = "EventHandler", ReadOnly = false,
                        ShortHelp = "Occurs repeatedly while user drags a border.")]
        public void BordersChanging(object sender, EventArgs e)
        { ExecuteHandler("BordersChanging", true);
        }
        //
        // Let the borders be drawn last
        //
        public override void Paint(System.Windows.Forms.PaintEventArgs e)
        {
            // Only the border lines are drawn here; nothing is drawn while the grid is invisible.
            if (!visible) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
            PanelCell pc;
            // px is half the physical border width, rounded up: a physical width of 3 gives px =
            // 2. Because a pen is centred on its line, shifting by px moves each line into the gap
            // after a cell instead of straddling the cell edge.
            int px = (PhyS(borderWeight) + 1) / 2; //This is the relative x-position of the horizontal borders
            // With a zero physical width no pen is created and no line is drawn.
            if (PhyS(borderWeight) > 0)
            using (Pen pen = new Pen(BorderColor, PhyS(borderWeight)))
            { for (int i = 0; i < columns; i++)
              { pc = panelCells[i, 0];
                // One vertical line per column, just right of that column's cells, running from
                // the top down past the bottom by one border width.
                e.Graphics.DrawLine(pen,
                       RelativeX(pc.right - 1) + px, RelativeY(top),
                       RelativeX(pc.right - 1) + px, RelativeY(bottom - 1) + PhyS(borderWeight));
              }
              for (int j = 0; j < rows; j++)
              { pc = panelCells[0, j];
                // One horizontal line per row, just below that row's cells, spanning from left to
                // right.
                e.Graphics.DrawLine(pen,
                        RelativeX(left), RelativeY(pc.bottom - 1) + px,
                        RelativeX(right - 1), RelativeY(pc.bottom - 1) + px);
              }
              // The outer left and top edges close the frame; the right and bottom edges come from
              // the last column and row borders drawn above.
              e.Graphics.DrawLine(pen,
                     RelativeX(left) - px, RelativeY(top) - borderWeight,
                     RelativeX(left) - px, RelativeY(bottom - 1) + PhyS(borderWeight));
              e.Graphics.DrawLine(pen,
                     RelativeX(left), RelativeY(top) - px,
                     RelativeX(Right - 1) + PhyS(borderWeight), RelativeY(top) - px);
            }
        }

        #endregion

        #endregion
    }

    //Panel cells are canvases whose positions are set by the PanelGrid.
    [VisClassAtt(ToolboxCategory = "Control", ShowInToolbox = false)]
    public class PanelCell : Canvas
    {
        private PanelGrid pGrid;
        public int iColumn=0, iRow=0;
        /// <summary>
        /// A cell is created with a column and row index and a back reference to its grid.
        /// </summary>
        public PanelCell(int targetCount, System.Data.DataRow row, Template tpl, int iColumn, int iRow, PanelGrid pGrid) :
                        base(targetCount, row, tpl)
        {
            // The cell uses the grid's own propertyValues array instead of a separate one, so both
            // read the same property values.
            propertyValues = pGrid.propertyValues; //Share the same expressions
            Anonymous=true;
            this.iColumn = iColumn;
            this.iRow = iRow;
            this.pGrid = pGrid;
            
            ScrollableControl scg = this.GuiInstance as ScrollableControl;
            scg.AutoScroll = false;//no auto-scroll, for else you may not place components exactly; you may use RelativeX to position containers for scrolling
        }

        /// <summary>
        /// Gives the design-time address of this cell: a grid named G at column 1, row 2 yields "G
        /// ! Cell(1, 2)", matching the Canvas: Cell(c, r) syntax shown in Cell's help.
        /// </summary>
        public override string GetCanvasFormula()
        {
            return pGrid.tpl.Name +
                " ! Cell(" + iColumn + ", " + iRow + ")";
        }
    }
}
