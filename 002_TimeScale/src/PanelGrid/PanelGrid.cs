/*
 * Implements a grid component of column-by-row canvas cells separated by borders that the user can
 * drag. Column widths and row heights come from list formulas read through ColumnWidths and
 * RowHeights. createCells sizes the cell and border arrays from the lengths of those lists,
 * updateWidths and updateHeights derive the grid's Width, Right, Height and Bottom, and
 * ComponentUpdated lays out the cells and positions the borders. VBorder and HBorder share the
 * grid's property values; a drag changes the stored width or height, clears the grid's update flag
 * and re-runs layout. ResetUpdated clears the per-cycle flags so the next evaluation recomputes
 * everything.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
using VisTool;
using System.Linq;

namespace PanelGrid {
	[VisClassAtt (ToolboxCategory = "Control", ShortHelp = "Grid of n*m cells (canvases)", Icon = "panelgrid.bmp")]
	public class PanelGrid : VisComponent {
		/// <summary>
		/// Index of the column-widths property in both propertyValues and tpl.valPropArray; the
		/// other static IDs work the same way for their properties.
		/// </summary>
		public static int ColumnWidthsID;
		public static int RowHeightsID;
		public static int MinCellWidthID;
		public int minCellWidth;
		public static int MinCellHeightID;
		public int minCellHeight;

		/// <summary>
		/// Indexed [column, row]; after createCells its dimensions equal columns and rows.
		/// </summary>
		public PanelCell[,] panelCells = new PanelCell[0,0];
		public int columns = 0;
		public int rows = 0;
		public ExpressionList rowExpressions = null;
		public ExpressionList columnExpressions = null;
		public VBorder[] vBorders = new VBorder[0];
		public HBorder[] hBorders = new HBorder[0];

		/// <summary>
		/// Makes createCells run at most once per update cycle; ResetUpdated clears it.
		/// </summary>
		private bool cellsCreated = false;

		/// <summary>
		/// Set once updateHeights or updateWidths has run; the border classes clear them after a
		/// drag so the next Height or Width read recomputes.
		/// </summary>
		public bool heightsUpdated = false;
		public bool widthsUpdated = false;

		/// <summary>
		/// Starting values that match the formula defaults; the ColumnWidths and RowHeights getters
		/// replace them with evaluated values.
		/// </summary>
		public int[] columnWidths = new int[] {100, 200};
		public int[] rowHeights = new int[] {50, 100};

		public PanelGrid (int targetCount, DataRow row, Template tpl) : base (targetCount, row, tpl) {
		}

		/// <summary>
		/// Disposes the GUI instance of every cell in the current columns-by-rows range.
		/// </summary>
		public override void Dispose () {
			for (int c = 0; c < columns; c ++)
				for (int r = 0; r < rows; r ++)
					panelCells [c, r].GuiInstance.Dispose ();
		}

		/// <summary>
		/// Clears the sizing and cell flags so the next evaluation re-reads the lists, re-sums the
		/// sizes and re-checks the cell grid.
		/// </summary>
		public override void ResetUpdated () {
			widthsUpdated = heightsUpdated = cellsCreated = false;
			base.ResetUpdated ();
			// reset all controls inside cells
			foreach (Canvas c in panelCells) {
				// Empties each cell's component dictionary before the cell resets, so the cell
				// starts the next cycle with no registered components.
				c.dictComponents.Clear ();
				c.ResetUpdated ();
			}
		}

		/// <summary>
		/// Resizes the grid to the number of entries in the row and column lists and keeps every
		/// cell that fits in both old and new bounds. For example, going from 2x2 to 3 columns by 1
		/// row keeps cells [0,0] and [1,0], creates [2,0], and disposes [0,1] and [1,1]. Borders
		/// are kept, created or disposed by the same rule.
		/// </summary>
		private void createCells () {
			if (cellsCreated)
				return;
			cellsCreated = true;
			int columnsCnt = 0, rowsCnt = 0;
			// When the template property is not a list expression, two constant rows of 50 and 100
			// are used, matching the rowHeights default.
			TplProperty prop = tpl.valPropArray[RowHeightsID];
			if (prop.expr is ExpressionList)
				rowExpressions = (ExpressionList)prop.expr;
			else {
				rowExpressions = new ExpressionList ();
				rowExpressions.Add (new Constant<int> (50));
				rowExpressions.Add (new Constant<int> (100));
			}
			prop = tpl.valPropArray[ColumnWidthsID];
			if (prop.expr is ExpressionList)
				columnExpressions = (ExpressionList)prop.expr;
			else {
				columnExpressions = new ExpressionList ();
				columnExpressions.Add (new Constant<int> (100));
				columnExpressions.Add (new Constant<int> (200));
			}
			rowsCnt = rowExpressions.expressions.Count;
			columnsCnt = columnExpressions.expressions.Count;
			// Counts are unchanged, so the existing cells and borders are reused as they are.
			if (rowsCnt == rows && columnsCnt == columns)
				return;
			PanelCell[,] newCells = new PanelCell[columnsCnt, rowsCnt];
			for (int c = 0; c < columnsCnt; c ++)
				for (int r = 0; r < rowsCnt; r ++)
					if (c < columns && r < rows)
// i maintain old cells to preserve their settings.
						newCells [c, r] = panelCells[c, r];
					else
						newCells[c, r] = new PanelCell (0, null, tpl, c, r, this);
			// Disposes old cells that fall outside the new bounds; the kept ones were copied
			// above.
			for (int c = 0; c < columns; c ++)
				for (int r = 0; r < rows; r ++)
					if (c >= columnsCnt || r >= rowsCnt)
						panelCells [c, r].Dispose ();
			// There is one border per column and one per row, including the last, which lies along
			// the grid's right or bottom edge.
			VBorder[] newVBorders = new VBorder[columnsCnt];
			HBorder[] newHBorders = new HBorder[rowsCnt];
			for (int c = 0; c < columnsCnt; c ++)
				if (c < columns)
					newVBorders[c] = vBorders[c];
				else
					newVBorders[c] = new VBorder (this, c);
			for (int r = 0; r < rowsCnt; r ++)
				if (r < rows)
					newHBorders[r] = hBorders[r];
				else
					newHBorders[r] = new HBorder (this, r);
			for (int c = columnsCnt; c < columns; c ++)
				vBorders[c].Dispose ();
			for (int r = rowsCnt; r < rows; r ++)
				hBorders[r].Dispose ();
			// When shrinking, the old area is still painted beyond the new extent. width and
			// height are not yet recomputed here, so the old bounds plus the border margin are
			// invalidated.
			if (columnsCnt < columns || rowsCnt < rows)
				Canvas.GuiInstance.Invalidate (new Rectangle (RelativeX (left) - PhyS (borderWeight), 
					RelativeY (top) - PhyS (borderWeight), PhyS (width + 2 * borderWeight), 
					PhyS (height + 2 * borderWeight)));
			// Counts and arrays are committed last because every loop above relies on the old
			// columns and rows.
			rows = rowsCnt;
			columns = columnsCnt;
			panelCells = newCells;
			vBorders = newVBorders;
			hBorders = newHBorders;
		}

		/// <summary>
		/// Height is the sum of the row heights plus one border between each pair of rows. For
		/// example, rows 50 and 100 with border 3 give 150 + 1*3 = 153, and Bottom = Top + 153.
		/// </summary>
		void updateHeights (int sourceID) {
			if (heightsUpdated)
				return;
			// Reading these through their getters evaluates the formulas and refreshes rowHeights
			// and borderWeight before summing; the value itself is discarded.
			object o = RowHeights;
			o = BorderWeight;
			// On an engine exit request it returns without setting heightsUpdated, so the
			// computation runs again on the next read.
			if (VisEngine.ExitNow != null) return;
			int h = 0;
			createCells ();
			for (int r = 0; r < rows; r ++)
				h += rowHeights[r];
			base.Height = h + (rows - 1) * BorderWeight;
			// The getters in this class return the cached field once a state is at least
			// ToBeReevaluated, so the derived values are stored in that state.
			propertyValues[HeightID].state = State.ToBeReevaluated;
			base.Bottom = base.Top + height;
			propertyValues[BottomID].state = State.ToBeReevaluated;
			heightsUpdated = true;
		}

		/// <summary>
		/// This mirrors updateHeights for columns: widths 100 and 200 with border 3 give Width 303
		/// and Right = Left + 303.
		/// </summary>
		void updateWidths (int sourceID) {
			if (widthsUpdated)
				return;
			object o = ColumnWidths;
			o = BorderWeight;
			if (VisEngine.ExitNow != null) return;
			int w = 0;
			createCells ();
			for (int c = 0; c < columns; c ++)
				w += columnWidths[c];
			base.Width = w + (columns - 1) * BorderWeight;
			propertyValues[WidthID].state = State.ToBeReevaluated;
			base.Right = base.Left + width;
			propertyValues[RightID].state = State.ToBeReevaluated;
			widthsUpdated = true;
		}

		/// <summary>
		/// Places the cells column by column, each one borderWeight after the previous. For
		/// example, with left 10, widths 100 and 200, and border 3, column 0 spans 10..110 and
		/// column 1 starts at 113 and ends at 313. Borders then take their positions from the right
		/// edge of each row-0 cell and the bottom of each column-0 cell.
		/// </summary>
		public override void ComponentUpdated () {
			base.ComponentUpdated ();
			createCells ();
			if (VisEngine.ExitNow != null) return;
			int cellLeft = left, cellTop;
			for (int c = 0; c < columns; c ++) {
				cellTop = top;
				for (int r = 0; r < rows; r ++) {
					PanelCell pc = panelCells[c, r];
					pc.Left = cellLeft;
					pc.Width = columnWidths[c];
					pc.Right = pc.left + pc.width;
					pc.Top = cellTop;
					pc.Height = rowHeights[r];
					pc.Bottom = pc.top + pc.height;
					// The next row starts after this row's height plus one border.
					cellTop += rowHeights[r] + borderWeight;
					pc.backColor = this.backColor;
					pc.Anonymous = true;
					pc.AddToCanvas (this.Canvas);
				}
				cellLeft += columnWidths[c] + borderWeight;
			}
			for (int c = 0; c < columns; c ++) {
				vBorders[c].setPos (panelCells[c, 0].right);
				vBorders[c].AddToCanvas (this.canvas);
			}
			for (int r = 0; r < rows; r ++) {
				hBorders[r].setPos (panelCells[0, r].bottom);
				hBorders[r].AddToCanvas (this.canvas);
			}
		}

		[VisPropAtt (PropertyType.Method, null,
			ShowInitially = false, ShortHelp = "(c, r) The cell in column c, row r. Place a component in a cell like this: Canvas: Cell(0, 2)")]
		public Canvas Cell (int column, int row) {
			createCells ();
			if (VisEngine.ExitNow != null) return null;
			if (column < 0 || column >= columns) {
				ErrorLog.Log (ErrorMode.Error, Priority.High, VisEngine.curTemplate, VisEngine.curTplProp,
					"Column index is " + column + ". Must be between 0 and " + (columns - 1), null, Index ());
				// Negative indexes go to 0 and indexes that are too large go to the last column.
				column = column < 0 ? 0 : columns - 1;
			}
			if (row < 0 || row >= rows) {
				ErrorLog.Log (ErrorMode.Error, Priority.High, VisEngine.curTemplate, VisEngine.curTplProp,
					"Row index is " + row + ". Must be between 0 and " + (rows - 1), null, Index ());
				row = row < 0 ? 0 : rows - 1;
			}
			return panelCells[column, row];
		}

		[VisPropAtt (PropertyType.GetFormula, "100, 200", ShowInitially = true, Position = 1,
			ShortHelp = "Width of my columns excluding the borders. Example with three columns: 20, Form!Width-78, Init 50")]
		public int[] ColumnWidths {
			// Evaluates the list formula and converts each entry to int, using 100 when conversion
			// fails. Any entry below MinCellWidth is logged and raised to it: with a minimum of 4,
			// a value of 2 becomes 4. An empty list becomes 100, 200.
			get	{
				CmpProp cp = propertyValues[ColumnWidthsID];
				// The value is already current for this cycle, so the cached array is returned.
				if (cp.state >= State.ToBeReevaluated)
					return columnWidths;
				TplProperty tProp = tpl.valPropArray[ColumnWidthsID];
				object[] values = toArray (EvalListProp (tProp, cp));
				if (VisEngine.ExitNow != null) return null;
				if (values.Length < 1)
					values = new object[] {100, 200};
				// The array is reallocated only when the count changes; otherwise the same
				// instance is overwritten in place.
				if (values.Length != columnWidths.Length)
					columnWidths = new int[values.Length];
				for (int i = 0; i < columnWidths.Length; i ++) {
					columnWidths[i] = toInt32 (values[i], 100);
					if (columnWidths[i] < MinCellWidth) {
						ErrorLog.Log (ErrorMode.Error, Priority.High, tpl, "ColumnWidths",
							"ColumnWidth is " + columnWidths[i] + ". Must be larger than " + 
							minCellWidth, null, Index ());
						columnWidths[i] = minCellWidth;
					}
				}
				if (VisEngine.ExitNow != null) return null;
				// Storing the result through the setter calls SetUpdated, so later reads in the
				// cycle take the cached path.
				ColumnWidths = columnWidths;
				return columnWidths;
			}
			set  {
				columnWidths = value;
				SetUpdated (ref propertyValues[ColumnWidthsID]);
			}
		}
		[VisPropAtt (PropertyType.GetFormula, "50, 100", ShowInitially = true, Position = 2,
			ShortHelp = "Height of my rows excluding the borders. Example with three rows: 20, Form!Height-100, Init 50")]
		public int[] RowHeights {
			// This is the row counterpart of ColumnWidths, using 50 as the conversion fallback and
			// MinCellHeight as the lower bound. An empty list becomes 50, 100.
			get	{
				CmpProp cp = propertyValues[RowHeightsID];
				if (cp.state >= State.ToBeReevaluated)
					return rowHeights;
				TplProperty tProp = tpl.valPropArray[RowHeightsID];
				object[] values = toArray (EvalListProp (tProp, cp));
				if (VisEngine.ExitNow != null) return null;
				if (values.Length < 1)
					values = new object[] {50, 100};
				if (values.Length != rowHeights.Length)
					rowHeights = new int[values.Length];
				for (int i = 0; i < rowHeights.Length; i ++) {
					rowHeights[i] = toInt32 (values[i], 50);
					if (rowHeights[i] < MinCellHeight) {
						ErrorLog.Log (ErrorMode.Error, Priority.High, tpl, "RowHeights",
							"RowHeight is " + rowHeights[i] + ". Must be larger than " + 
							minCellHeight, null, Index ());
						rowHeights[i] = minCellHeight;
					}
				}
				RowHeights = rowHeights;
				return rowHeights;
			}
			set  {
				rowHeights = value;
				SetUpdated (ref propertyValues[RowHeightsID]);
			}
		}
		public override int borderWeightDefault {
			get {
				return 3;
			}
		}

		
		/// <summary>
		/// Overrides only to attach grid-specific help and ordering; the value comes from the base
		/// property unchanged.
		/// </summary>
		[VisPropAtt (PropertyType.GetFormula, null, PropertyCategory = "Common",
			ReadOnly = false, ShowInitially = false,
			ShortHelp = "Border thickness around my cells. Default: 3.", Position = 13)]
		public override int BorderWeight {
			get {
				return base.BorderWeight;
			}
			set  {
				base.BorderWeight = value;
			}
		}
		[VisPropAtt (PropertyType.GetFormula, null, PropertyCategory = "Common",
			ReadOnly = false, ShowInitially = false,
			ShortHelp = "Border color of my cells. Default: Color.Black.", Position = 12)]
		public override Color BorderColor {
			get {
				return base.BorderColor;
			}
			set  {
				base.BorderColor = value;
			}
		}

		[VisPropAtt (PropertyType.GetFormula, null, PropertyCategory = "Common",
			ReadOnly = false, ShowInitially = false,
			ShortHelp = "Inner color of my cells.", Position = 11)]
		public override Color BackColor {
			get {
				return base.BackColor;
			}
			set  {
				base.BackColor = value;
			}
		}

		[VisPropAtt (PropertyType.GetFormula, null, ShowInitially = false,
			ShortHelp = "User cannot drag the columns smaller than this. Example: 4")]
		public int MinCellWidth {
			// Evaluates to a positive integer, defaulting to 4, and caches it for the cycle. The
			// grid's width check and VBorder's drag limit both read it.
			get	{
				CmpProp cp = propertyValues[MinCellWidthID];
				if (cp.state >= State.ToBeReevaluated)
					return minCellWidth;
				MinCellWidth = toPosInt32 (EvalProp (MinCellWidthID, 4), 4);
				return minCellWidth;
			}
			set  {
				minCellWidth = value;
				SetUpdated (ref propertyValues[MinCellWidthID]);
			}
		}
		[VisPropAtt (PropertyType.GetFormula, null, ShowInitially = false,
			ShortHelp = "User cannot drag the rows smaller than this. Example: 4")]
		public int MinCellHeight {
			get	{
				CmpProp cp = propertyValues[MinCellHeightID];
				if (cp.state >= State.ToBeReevaluated)
					return minCellHeight;
				MinCellHeight = toPosInt32 (EvalProp (MinCellHeightID, 4), 4);
				return minCellHeight;
			}
			set  {
				minCellHeight = value;
				SetUpdated (ref propertyValues[MinCellHeightID]);
			}
		}
		[VisPropAtt (PropertyType.GetFormula, " ' Sum of row heights and internal borders (automatic)", PropertyCategory = "Common", ShowInitially = false,
			 ReadOnly = true, Position = 7,
			 ShortHelp = "Pixels from the top of the grid area inside the border to the bottom inside the border. Read-only.")]
		public override int Height {
			get {
				updateHeights (HeightID);
				return height;
			}
		}
		[VisPropAtt (PropertyType.GetFormula, null,
			LongHelp = "Number of pixels from my canvas top to my bottom inside the border.",
			PropertyCategory = "Common", ReadOnly = false, ShowInitially = false,
			ShortHelp = "Pixels from my canvas top to my bottom inside the border.", Position = 7)]
		public override int Bottom {
			// Derived as Top plus the computed height.
			get {
				updateHeights (BottomID);
				return bottom;
			}
		}


		[VisPropAtt (PropertyType.GetFormula, " ' Sum of column widths and internal borders (automatic)", PropertyCategory = "Common", ShowInitially = false,
			 ReadOnly = true, Position = 6,
			 ShortHelp = "Pixels from the left of the grid area inside the border to the right inside the border. Read-only.")]
		public override int Width {
			// Read-only and derived through updateWidths.
			get {
				updateWidths (WidthID);
				return width;
			}
		}
		[VisPropAtt (PropertyType.GetFormula, null, PropertyCategory = "Common",
			ReadOnly = false, ShowInitially = false,
			ShortHelp = "Pixels from my canvas left to my right inside the border.", Position = 10)]
		public override int Right {
			get {
				updateWidths (RightID);
				return right;
			}
		}

		[VisPropAtt (PropertyType.EventHandler, null,
			Position = -9, PropertyCategory = "EventHandler", ReadOnly = false,
			ShortHelp = "Occurs when user has dragged a border.")]
		public void BordersChanged (object sender, EventArgs e) {
			ExecuteHandler ("BordersChanged", true);
		}

		[VisPropAtt (PropertyType.EventHandler, null,
			Position = -10, PropertyCategory = "EventHandler", ReadOnly = false,
			ShortHelp = "Occurs repeatedly while user drags a border.")]
		public void BordersChanging (object sender, EventArgs e) {
			ExecuteHandler ("BordersChanging", true);
		}
		/// <summary>
		/// Each line is drawn along the gap after a cell, offset by middle = (physical weight + 1)
		/// / 2. For example, a physical weight of 3 gives middle 2. Lines are drawn at the right of
		/// every column and the bottom of every row; the last of these form the right and bottom
		/// edges.
		/// </summary>
		public override void Paint (PaintEventArgs e) {
			if (!visible) {
				return;
			}
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
			PanelCell upperLeftPC;
			int middle = (PhyS (borderWeight) + 1) / 2;
			if (PhyS (borderWeight) > 0) {
				// The pen width is in physical pixels, and the pen is disposed after drawing.
				Pen pen = new Pen (BorderColor, PhyS (borderWeight));
				for (int c = 0; c < columns; c ++) {
					upperLeftPC = panelCells[c, 0];
					e.Graphics.DrawLine (pen,
						RelativeX (upperLeftPC.right - 1) + middle, RelativeY (top),
						RelativeX (upperLeftPC.right - 1) + middle, 
						RelativeY (bottom - 1) + PhyS (borderWeight));
				}
				for (int r = 0; r < rows; r ++) {
					upperLeftPC = panelCells[0, r];
					e.Graphics.DrawLine (pen,
						RelativeX (left), RelativeY (upperLeftPC.bottom - 1) + middle,
						RelativeX (right - 1), RelativeY (upperLeftPC.bottom - 1) + middle);
				}
				// The outer left and top edges are drawn separately, because the per-column and
				// per-row lines cover only the right and bottom sides of cells.
				e.Graphics.DrawLine (pen,
					RelativeX (left) - middle, RelativeY (top) - borderWeight,
					RelativeX (left) - middle, RelativeY (bottom - 1) + PhyS (borderWeight));
				e.Graphics.DrawLine (pen,
					RelativeX (left), RelativeY (top) - middle,
					RelativeX (Right - 1) + PhyS(borderWeight), RelativeY (top) - middle);
				pen.Dispose ();
			}
		}
	}

	[VisClassAtt (ToolboxCategory = "Control",
		ShowInToolbox = false)]
	public class PanelCell : Canvas {
		private PanelGrid pGrid;
		public int iColumn = 0;
		public int iRow = 0;

		public PanelCell (int targetCount, DataRow row, Template tpl, 
			int iColumn, int iRow, PanelGrid pGrid) : base (targetCount, row, tpl) {
			propertyValues = pGrid.propertyValues;
			Anonymous = true;
			this.iColumn = iColumn;
			this.iRow = iRow;
			this.pGrid = pGrid;
			ScrollableControl canvasGui = GuiInstance as ScrollableControl;
			// Turns off auto-scroll on the cell's control, which the constructor casts to
			// ScrollableControl.
			canvasGui.AutoScroll = false;
		}
		
		/// <summary>
		/// Builds the formula that addresses this cell through the grid's Cell method; for example,
		/// a template named Grid at column 1, row 2 gives "Grid ! Cell(1, 2)".
		/// </summary>
		public override string GetCanvasFormula () {
			return pGrid.tpl.Name + " ! Cell(" + iColumn + ", " + iRow + ")";
		}
	}

	/// <summary>
	/// A draggable hit area over the vertical border after one column; dragging it changes that
	/// column's width.
	/// </summary>
	public class VBorder : VisComponent {
		PanelGrid panelGrid;
		int iColumn;

		public VBorder (PanelGrid panelGrid, int iColumn) {
			tpl = panelGrid.tpl;
			propertyValues = panelGrid.propertyValues;
			Anonymous = true;
			this.panelGrid = panelGrid;
			this.iColumn = iColumn;
			visible = true;
			// Placed one above the grid in z-order so it lies over the grid's area.
			zOrder = panelGrid.ZOrder + 1;
			movable = true;
		}

		/// <summary>
		/// Centres a strip at least 6 pixels wide around the border position. For example, pos 110
		/// with weight 3 gives left 107, width 6 and right 113, spanning the grid's full height.
		/// </summary>
		public void setPos (int pos) {
			left = pos - 3;
			width = Math.Max (6, panelGrid.BorderWeight);
			right = left + width;
			top = panelGrid.Top;
			height = panelGrid.Height;
			bottom = top + height;
		}

		/// <summary>
		/// Only acts during a drag, and only on a column whose list entry is marked Init. A drag is
		/// refused if the width would fall below minCellWidth. Otherwise the new width goes into
		/// both columnWidths and the stored per-column property value, and the grid is laid out
		/// again.
		/// </summary>
		public override void MouseMove (object sender, MouseEventArgs e) {
			if (Moving == Move.None)
				return;
			Moving = Move.Self;
			// Only Init entries can be dragged; MouseEnter applies the same test before showing
			// the split cursor.
			if (!panelGrid.columnExpressions.expressions[iColumn].Init)
				return;
			// delta is measured from the last recorded mouse position; updateMouseVariables below
			// records the current one, so each move adds only the step since the previous move.
			int delta = LogicalX (e.X) - SystemItems.MouseX;
			if (panelGrid.columnWidths[iColumn] + delta < panelGrid.minCellWidth)
				return;
			// The larger of the old and new widths is invalidated so that shrinking also repaints
			// the uncovered area; for example, going from 303 to 293 invalidates all 303 pixels.
			int oldW = panelGrid.width;
			Left += delta;
			int w = panelGrid.columnWidths[iColumn] += delta;
			// The property's stored value is an array of CmpProp with one element per column, so
			// it is kept in step with columnWidths.
			CmpProp[] cpr = panelGrid.propertyValues[PanelGrid.ColumnWidthsID].Value as CmpProp[];
			cpr[iColumn].Value = w;
			// Clearing the flag makes the Width read below re-sum the widths.
			panelGrid.widthsUpdated = false;
			panelGrid.ComponentUpdated ();
			if (panelGrid.Width > oldW)
				oldW = panelGrid.width;
			panelGrid.Canvas.GuiInstance.Invalidate (new Rectangle (RelativeX (panelGrid.left) - PhyS(panelGrid.borderWeight),
			   RelativeY (panelGrid.top) - PhyS (panelGrid.borderWeight), PhyS (oldW + 2 * panelGrid.borderWeight),
			  PhyS (panelGrid.height + 2 * panelGrid.borderWeight)));
			updateMouseVariables (e);
			panelGrid.ExecuteHandler ("BordersChanging", true);
		}

		/// <summary>
		/// BordersChanged fires only if a move actually happened during the press; mouse capture is
		/// released either way.
		/// </summary>
		public override void MouseUp (object sender, MouseEventArgs e) {
			if (Moving == Move.Self) {
				panelGrid.ExecuteHandler ("BordersChanged", true);
			}
			Moving = Move.None;
			canvas.GuiInstance.Capture = false;
		}

		public override void MouseEnter (object sender, EventArgs e) {
			if (panelGrid.columnExpressions.expressions[iColumn].Init)
				canvas.GuiInstance.Cursor = Cursors.VSplit;
		}

		/// <summary>
		/// Leaving the strip ends any drag in progress.
		/// </summary>
		public override void MouseLeave (object sender, EventArgs e) {
			canvas.GuiInstance.Cursor = Cursors.Arrow;
			Moving = Move.None;
		}
	}

	/// <summary>
	/// The row counterpart of VBorder: it covers the horizontal border below one row and changes
	/// that row's height when dragged.
	/// </summary>
	public class HBorder : VisComponent {
		PanelGrid panelGrid;
		int iRow;

		public HBorder (PanelGrid panelGrid, int iRow) {
			tpl = panelGrid.tpl;
			propertyValues = panelGrid.propertyValues;
			Anonymous = true;
			this.panelGrid = panelGrid;
			this.iRow = iRow;
			visible = true;
			zOrder = panelGrid.ZOrder + 1;
			movable = true;
		}

		/// <summary>
		/// Centres a strip at least 6 pixels tall around the border position and spans the grid's
		/// full width.
		/// </summary>
		public void setPos (int pos) {
			top = pos - 3;
			height = Math.Max (6, panelGrid.BorderWeight);
			bottom = top + height;
			left = panelGrid.Left;
			width = panelGrid.Width;
			right = left + width;
		}

		/// <summary>
		/// Works like VBorder.MouseMove on rows. It also captures the mouse on each move, so the
		/// drag keeps receiving events.
		/// </summary>
		public override void MouseMove (object sender, MouseEventArgs e) {
			if (Moving == Move.None)
				return;
			Moving = Move.Self;
			canvas.GuiInstance.Capture = true;
			if (!panelGrid.rowExpressions.expressions[iRow].Init)
				return;
			// The stored mouse Y is converted with LogS before being subtracted from the logical
			// position.
			int delta = LogicalY (e.Y) - LogS (SystemItems.MouseY);
			if (panelGrid.rowHeights[iRow] + delta < panelGrid.minCellHeight)
				return;
			// The larger of the old and new heights is invalidated so the uncovered area is
			// repainted when a row shrinks.
			int oldH = panelGrid.height;
			top += delta;
			int h = panelGrid.rowHeights[iRow] += delta;
			CmpProp[] cpr = panelGrid.propertyValues[PanelGrid.RowHeightsID].Value as CmpProp[];
			cpr[iRow].Value = h;
			panelGrid.heightsUpdated = false;
			panelGrid.ComponentUpdated ();
			if (panelGrid.height > oldH)
				oldH = panelGrid.height;
			panelGrid.Canvas.GuiInstance.Invalidate (new Rectangle (RelativeX (panelGrid.left) - PhyS(panelGrid.borderWeight),
			   RelativeY (panelGrid.top) - PhyS (panelGrid.borderWeight), PhyS (panelGrid.width) + 2 * PhyS (panelGrid.borderWeight),
			  PhyS (oldH + 2 * panelGrid.borderWeight)));
			updateMouseVariables (e);
			panelGrid.ExecuteHandler ("BordersChanging", true);
		}

		/// <summary>
		/// BordersChanged fires only after a real move; capture is released.
		/// </summary>
		public override void MouseUp (object sender, MouseEventArgs e) {
			if (Moving == Move.Self) {
				panelGrid.ExecuteHandler ("BordersChanged", true);
			}
			Moving = Move.None;
			canvas.GuiInstance.Capture = false;
		}

		public override void MouseEnter (object sender, EventArgs e) {
			if (panelGrid.rowExpressions.expressions[iRow].Init)
				canvas.GuiInstance.Cursor = Cursors.HSplit;
		}

		/// <summary>
		/// Resets the cursor and ends any drag.
		/// </summary>
		public override void MouseLeave (object sender, EventArgs e) {
			canvas.GuiInstance.Cursor = Cursors.Arrow;
			Moving = Move.None;
		}
	}
}
