/*
 * Draws a horizontal time ribbon whose span is cut into zoom intervals. Each interval maps the
 * time between two adjacent BorderValues onto the pixels between two adjacent BorderPixels.
 * UpdateTimeScale reads the border properties once per update cycle, builds Intervals, sizes the
 * component and attaches the dragable borders and external tag lines. HPos and TimeOfX then
 * convert between time and pixel through the interval holding the point. Mouse and key handlers
 * let the user drag a border's time so the grabbed time stays under the cursor, writing into
 * borderValues and the property record, and Escape undoes the last drag. IntervalCount is shared
 * state: the border getters lower it and ResetUpdated restores it.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

using VisTool;

namespace TimeScale
{
	[VisClassAtt(ToolboxCategory = "Control", ShortHelp = "Time ribbon with multiple zoom areas.", Icon = "timescale.png", LongHelp = "Time ribbon with multiple zoom areas. User can drag the ribbon across the closest border.\r\nTag lines may extend into other canvases.")]
	public class HTimeScale : VisComponent
	{
		/// <summary>
		/// Size of the drag indicator arrow, in logical pixels; Paint and SetDragType both use
		/// these to place and invalidate it.
		/// </summary>
		private const int indiWidth = 22;
        private const int indiHeight = 12;
		/// <summary>
		/// The ribbon has three rows: top labels (18), large ticks with labels (16) and small ticks
		/// (8).
		/// </summary>
		private const int topHeight = 18;
        private const int largeHeight = 16;
        private const int smallHeight = 8;
        /// <summary>
        /// Total fixed height is 18 + 16 + 8 = 42, and the indicator sits in the last 12 pixels,
        /// from 30 to 42.
        /// </summary>
        private const int height = topHeight + largeHeight + smallHeight;
        private const int indiTop = height - indiHeight;

        /// <summary>
        /// One Interval per pair of adjacent borders, rebuilt from borderValues and borderPixels by
        /// CreateIntervals.
        /// </summary>
        public Interval[] Intervals;
        /// <summary>
        /// Key-focus holder saved on MouseEnter and given focus back on MouseLeave.
        /// </summary>
        VisComponent oldKeyFocus;

        /// <summary>
        /// Label widths are measured once, at type initialization, with this font on a 1x1 bitmap's
        /// Graphics; each adds a 2-pixel margin.
        /// </summary>
        static Font labelFont = new Font("Arial", 8f, FontStyle.Regular);
        public static float yearLabelWidth = calculateYearLabel()+2;
        public static float monthLabelWidth = calculateMonthLabel()+2;
        public static float dayLabelWidth = calculateDayLabel()+2;

        /// <summary>
        /// Expression lists of the two border properties, taken from the template in
        /// UpdateTimeScale. SetDragType reads each expression's Init flag to decide which borders
        /// may be dragged. A fallback DummyList replaces them when fewer than two values are given.
        /// </summary>
        public ExpressionList valueExpressions = null;
        public ExpressionList pixelExpressions = null;
        /// <summary>
        /// 1000 means not yet limited. Each border getter lowers it to its own length minus one, so
        /// it ends as the smaller count minus one. Example: 4 values and 3 pixels give 2 intervals.
        /// </summary>
        int IntervalCount = 1000;

        private static int calculateYearLabel()
        {
            Bitmap myBitmap = new Bitmap(1, 1);
            Graphics g = Graphics.FromImage(myBitmap);
            // Adding 0.5 before the int cast rounds the width to the nearest pixel. Four nines
            // stand for the widest four-digit year.
            return (int) (g.MeasureString("9999", labelFont).Width +0.5);
        }

        private static int calculateMonthLabel()
        {
            Bitmap myBitmap = new Bitmap(1, 1);
            Graphics g = Graphics.FromImage(myBitmap);
            int width = 0;
            // Measures every abbreviated month name in the current culture and keeps the widest.
            // The year only serves to build a valid date.
            for (int month=1; month<13; month++)
            {
                String label = (new DateTime(2014, month, 1)).ToString("MMM");
                int w1 = (int) (g.MeasureString(label, labelFont).Width+0.5);
                if (w1 > width)
                    width = w1;
            }
            return width;
        }

        private static int calculateDayLabel()
        {
            Bitmap myBitmap = new Bitmap(1, 1);
            Graphics g = Graphics.FromImage(myBitmap);
            int width = 0;
            // Days 10 to 31 cover every two-digit day. "d " is a custom format, the day number and
            // a space, not the standard short-date "d".
            for (int day=10; day<32; day++)
            {
                String label = (new DateTime(2014, 1, day)).ToString("d ");
                int w1 = (int)(g.MeasureString(label, labelFont).Width + 0.5);
                if (w1 > width)
                    width = w1;
            }
            return width;
        }

        #region Properties
        public DateTime[] borderValues = new DateTime[0];
        [VisPropAtt(VisPropAtt.PropertyType.Property,  "Now()-100, Now(), Now()+100", ShowInitially = true, Position = 1, ShortHelp = "The points in time of the borders. Example: 100 days before and after Now: Now()-100, Now(), Now()+100")]
		public DateTime[] BorderValues
		{	get 
			{   CmpProp cp = propertyValues[BorderValuesID];
				// Once the property is marked Updated, the cached array is returned without
				// evaluating again.
				if (cp.state >= State.Updated) return (borderValues); 
                TplProperty tp = tpl.valPropArray[BorderValuesID];
				object[] tempObjs = toArray (EvalListProp (tp, cp));
                // Evaluation was aborted; callers check VisEngine.ExitNow before using the null
                // result.
                if (VisEngine.ExitNow != null) return null;
                // Fewer than two values cannot form an interval. The code logs an error and falls
                // back to today minus 100, today and today plus 100 days. The dummy expressions
                // are all Init, so each fallback border can be dragged.
                if (tempObjs.Length < 2)
                    {ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, "BorderValues", "There must be at least two BorderValues", null, Index()); 
                     borderValues = new DateTime[] { SystemItems.Date().AddDays(-100), SystemItems.Date(), SystemItems.Date().AddDays(100) };
                     tempObjs = new object[] { borderValues[0], borderValues[1], borderValues[2] };
                     valueExpressions = DummyList(3);
                     }
                else
                   {  if (tempObjs.Length != borderValues.Length)
                       borderValues = new DateTime[tempObjs.Length];
                   }
                for (int i = 0; i < borderValues.Length; i++)
                {   borderValues[i] = toDateTime (tempObjs[i], SystemItems.Date());
                    // Values are forced to be strictly increasing: a value not above its
                    // predecessor becomes the predecessor plus one day. Example: Jan 5, Jan 3
                    // gives Jan 5, Jan 6.
                    if (i > 0 && borderValues[i - 1] >= borderValues[i])
                    {	ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, "BorderValues", "BorderValues must be increasing. Number " + i + " is not larger than number " + (i - 1), null, Index());
                        borderValues[i] = borderValues[i - 1].AddDays(1.0);
                    }
                }
                // Keeps IntervalCount small enough that borderValues[IntervalCount] exists.
                if (IntervalCount + 1 > borderValues.Length)
                    IntervalCount = borderValues.Length - 1;
                return (borderValues); 
			}
		}

        private static ExpressionList DummyList(int count)
        {   ExpressionList dummy = new ExpressionList();
            for (int i=0; i<count; i++)
            {   Expression expr = new Expression();
                expr.Init = true;
                dummy.Add(expr);
                }
            return dummy;
        }

        public int[] borderPixels = new int[0]; 
        [VisPropAtt(VisPropAtt.PropertyType.Property, "0, 100, 200", ShowInitially = true, Position = 2, ShortHelp = "The pixel positions of the borders relative to my Left, e.g. 0, 100, 200")]
		public int[] BorderPixels
		{	get 
			{   CmpProp cp = propertyValues[BorderPixelsID];
				if (cp.state >= State.Updated) return (borderPixels); 
                TplProperty tp = tpl.valPropArray[BorderPixelsID];
				object[] tempObjs = toArray (EvalListProp (tp, cp));
                // On abort, a one-element array is returned instead of null.
                if (VisEngine.ExitNow != null) return new int[1];
                // Same fallback as BorderValues: three borders at offsets 0, 100 and 200 pixels.
                if (tempObjs.Length < 2)
                    {ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, "BorderPixels", "There must be at least two BorderPixels", null, Index()); 
                     borderPixels = new int[] { 0, 100, 200 };
                     tempObjs = new object[] { 0, 100, 200 };
                     pixelExpressions = DummyList(3);
                     }
                else
                   {  if (tempObjs.Length != borderPixels.Length) borderPixels = new int[tempObjs.Length]; }
                for (int i = 0; i < borderPixels.Length; i++)
				{	borderPixels[i] = toInt32 (tempObjs[i], 0);
                    // Offsets must strictly increase: a value not above its predecessor becomes
                    // the predecessor plus 100. Example: 0, 100, 50 gives 0, 100, 200.
                    if (i > 0 && borderPixels[i - 1] >= borderPixels[i])
                        { ErrorLog.Log(ErrorMode.RunTime, Priority.Error, tpl, "BorderValues", "BorderPixels must be increasing. Number " + i + " is not larger than number " + (i - 1), null, Index());
                          borderPixels[i] = borderPixels[i - 1] + 100;
                          }
	                }
                // Keeps borderPixels[IntervalCount] inside the array, as CreateIntervals and
                // UpdateTimeScale need.
                if (IntervalCount + 1 > borderPixels.Length)
                    IntervalCount = borderPixels.Length - 1;
                return (borderPixels); 
			} 
		}

        public Color[] backColors = new Color[0]; 
        [VisPropAtt(VisPropAtt.PropertyType.Property, "", ShowInitially = false, Position = 3, ShortHelp = "Colors of the zoom areas, e.g. Color.LightGray, Color.Green, Color.Yellow. Default: White.")]
		public Color[] BackColors
		{	get 
			{   CmpProp cp = propertyValues[BackColorsID];
				if (cp.state >= State.Updated) return (backColors); 
                TplProperty tp = tpl.valPropArray[BackColorsID];
				object[] tempObjs = toArray (EvalListProp (tp, cp));
                if (VisEngine.ExitNow != null) return new Color[1];
                // The array follows the evaluated count, which may differ from the number of
                // intervals. Paint uses the component's backColor for intervals beyond it.
                if (tempObjs.Length != backColors.Length)
                    {   backColors = new Color[tempObjs.Length];
                        }
                for (int i = 0; i < tempObjs.Length; i++)
				{	backColors[i] = toColor (tempObjs[i], Color.White);
	                }
		                return (backColors); 
			}
		}
        public Color largeTagColor = Color.Black;
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, Position = 4, ShortHelp = "Color of the large tick marks Default: Color.Black.")]
        public Color LargeTagColor
        {
            get
            {
                CmpProp cp = propertyValues[LargeTagColorID];
                if (cp.state >= State.Updated) return (largeTagColor);
                // The value is stored through the setter, which marks the property Updated, so the
                // expression is evaluated at most once per update cycle.
                LargeTagColor = toColor(EvalProp(LargeTagColorID, Color.Black), Color.Black);
                return (largeTagColor);
            }
            set
            {
                largeTagColor = value;
                SetUpdated(ref propertyValues[LargeTagColorID]);
            }
        }

        public Color smallTagColor = Color.Black;
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, Position = 5, ShortHelp = "Color of the small tick marks Default: Color.Black.")]
        public Color SmallTagColor
        {
            get
            {
                CmpProp cp = propertyValues[SmallTagColorID];
                if (cp.state >= State.Updated) return (smallTagColor);
                SmallTagColor = toColor(EvalProp(SmallTagColorID, Color.Black), Color.Black);
                return (smallTagColor);
             }
            set
            {
                smallTagColor = value;
                SetUpdated(ref propertyValues[SmallTagColorID]);
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' Constant", PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, ShortHelp = "Height is computed automatically.", Position = 6)]
        public override int Height
        {
            get
            {
                // Each read writes the fixed 42 through the inherited setter, so the ribbon height
                // never follows an expression.
                Height = height;
                return (height);
            }
        }

        public ContainerComponent[] extTagCanvases = new ContainerComponent[0];
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, Position = 10, ShortHelp = "Canvases where tag lines will appear, e.g. grid1!Cell(1, 1), grid1!Cell(1,2). Tag lines have zOrder= -10")]
        public ContainerComponent[] ExtTagCanvases
        {
            get
            {
                CmpProp cp = propertyValues[ExtTagCanvasesID];
                if (cp.state >= State.Updated) return (extTagCanvases);
                TplProperty tp = tpl.valPropArray[ExtTagCanvasesID];
                // Each element becomes a container, or null when it cannot be converted.
                // UpdateTimeScale creates one ExtTag per entry.
                object[] tempObjs = toArray(EvalListProp(tp, cp));
                if (VisEngine.ExitNow != null) return null;
                if (tempObjs.Length != extTagCanvases.Length)
                { extTagCanvases = new ContainerComponent[tempObjs.Length]; }
                for (int i = 0; i < extTagCanvases.Length; i++)
                {
                    extTagCanvases[i] = toCanvas(tempObjs[i], null);
                }
                return (extTagCanvases);
            }
        }

        public Color extLargeTagColor = Color.Gray;
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, Position = 11, ShortHelp = "Color of the large tag lines, e.g. Color.Red", LongHelp="Color of the large tick lines, e.g. Color.Red")]
        public Color ExtLargeTagColor
        {
            get
            {
                CmpProp cp = propertyValues[ExtLargeTagColorID];
                if (cp.state >= State.Updated) return (extLargeTagColor);
                ExtLargeTagColor = toColor(EvalProp(ExtLargeTagColorID, Color.Gray), Color.Gray);
                return (extLargeTagColor);
            }
            set
            {
                extLargeTagColor = value;
                SetUpdated(ref propertyValues[ExtLargeTagColorID]);
            }
        }

        public int extLargeTagWeight = 1;
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, Position = 12, ShortHelp = "Width of the large tag lines, e.g. 2. Make width zero to avoid the lines.")]
        public int ExtLargeTagWeight
        {
            get
            {
                CmpProp cp = propertyValues[ExtLargeTagWeightID];
                if (cp.state >= State.Updated) return (extLargeTagWeight);
                // toPosInt32 falls back to 1 when the value cannot be used; per the help text,
                // zero hides the lines.
                ExtLargeTagWeight = toPosInt32(EvalProp(ExtLargeTagWeightID, 1), 1);
                return (extLargeTagWeight);
            }
            set
            {
                extLargeTagWeight = value;
                SetUpdated(ref propertyValues[ExtLargeTagWeightID]);
            }
        }

        public DashStyle extLargeTagStyle = DashStyle.Solid;
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, Position = 13, ShortHelp = "Style of the large tag lines, e.g.\"Dot\", \"Dash\", \"DashDot\". Default \"Solid\"")]
        public string ExtLargeTagStyle
        {
            get
            {
                CmpProp cp = propertyValues[ExtLargeTagStyleID];
                // The string is evaluated only when not yet Updated. The getter always returns the
                // stored DashStyle's name, not the raw input.
                if (cp.state < State.Updated)
                    ExtLargeTagStyle = toString(EvalProp(ExtLargeTagStyleID, "Solid"), "Solid");
                return (extLargeTagStyle.ToString());
            }
            set
            {   if (String.Compare(value.Trim().ToLower(), "dash", true) == 0)
                    extLargeTagStyle = DashStyle.Dash;
                else if (String.Compare(value.Trim().ToLower(), "dashdot", true) == 0)
                    extLargeTagStyle = DashStyle.DashDot;
                else if (String.Compare(value.Trim().ToLower(), "dot", true) == 0)
                    extLargeTagStyle = DashStyle.Dot;
                else
                    extLargeTagStyle = DashStyle.Solid;
                SetUpdated(ref propertyValues[ExtLargeTagStyleID]);
            }
        }

        public Color extSmallTagColor = Color.LightGray;
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, Position = 21, ShortHelp = "Color of the small tag lines, e.g. Color.Green")]
        public Color ExtSmallTagColor
        {
            get
            {
                CmpProp cp = propertyValues[ExtSmallTagColorID];
                if (cp.state >= State.Updated) return (extSmallTagColor);
                ExtSmallTagColor = toColor(EvalProp(ExtSmallTagColorID, Color.LightGray), Color.LightGray);
                return (extSmallTagColor);
            }
            set
            {
                extSmallTagColor = value;
                SetUpdated(ref propertyValues[ExtSmallTagColorID]);
            }
        }

        public int extSmallTagWeight = 1;
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, Position = 22, ShortHelp = "Width of the small tick lines, e.g. 1. Make width zero to avoid the lines.")]
        public int ExtSmallTagWeight
        {
            get
            {
                CmpProp cp = propertyValues[ExtSmallTagWeightID];
                if (cp.state >= State.Updated) return (extSmallTagWeight);
                ExtSmallTagWeight = toPosInt32(EvalProp(ExtSmallTagWeightID, 1), 1);
                return (extSmallTagWeight);
            }
            set
            {
                extSmallTagWeight = value;
                SetUpdated(ref propertyValues[ExtSmallTagWeightID]);
            }
        }

        public DashStyle extSmallTagStyle = DashStyle.Solid;
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = false, Position = 23, ShortHelp = "Style of the small tag lines, e.g.\"Dot\", \"Dash\", \"DashDot\". Default \"Solid\"")]
        public string ExtSmallTagStyle
        {
            get
            {
                CmpProp cp = propertyValues[ExtSmallTagStyleID];
                // Same scheme as ExtLargeTagStyle: evaluate once, then report the stored
                // DashStyle's name.
                if (cp.state < State.Updated)
                    ExtSmallTagStyle = toString(EvalProp(ExtSmallTagStyleID, "Solid"), "Solid");
                return (extSmallTagStyle.ToString());
            }
            set
            {
                // Same trimmed, case-insensitive match as the large-tag style. Unknown text gives
                // Solid.
                if (String.Compare(value.Trim().ToLower(), "dash", true) == 0)
                    extSmallTagStyle = DashStyle.Dash;
                else if (String.Compare(value.Trim().ToLower(), "dashdot", true) == 0)
                    extSmallTagStyle = DashStyle.DashDot;
                else if (String.Compare(value.Trim().ToLower(), "dot", true) == 0)
                    extSmallTagStyle = DashStyle.Dot;
                else
                    extSmallTagStyle = DashStyle.Solid;
                SetUpdated(ref propertyValues[ExtSmallTagStyleID]);
            }
        }
        #endregion

        /// <summary>
        /// Indexes into propertyValues and tpl.valPropArray. They start at -1, so they must hold
        /// real indexes before any property getter runs.
        /// </summary>
        public static int BorderValuesID = -1;
        public static int BorderPixelsID = -1;
        public static int BackColorsID = -1;
        public static int LargeTagColorID = -1;
        public static int SmallTagColorID = -1;
        public static int ExtTagCanvasesID = -1;
        public static int ExtLargeTagColorID = -1;
        public static int ExtLargeTagWeightID = -1;
        public static int ExtLargeTagStyleID = -1;
        public static int ExtSmallTagColorID = -1;
        public static int ExtSmallTagWeightID = -1;
        public static int ExtSmallTagStyleID = -1;

        /// <summary>
        /// The height is fixed from the start. borderColor also colors the 3-pixel interval
        /// dividers in Paint. Weight 0 means Paint draws no outer frame.
        /// </summary>
        public HTimeScale(int targetCount, DataRow row, Template tpl) : base(targetCount, row, tpl)
        {
            Height = height;
            borderColor = Color.Orange;
            borderWeight = 0;
            }

		#region Mouse
        /// <summary>
        /// Left moves an interval's from-border and Right its to-border; None means nothing can be
        /// dragged at the cursor.
        /// </summary>
        public enum DragType { Left, Right, None };

        /// <summary>
        /// Index of the interval under the cursor, with its from and to times captured by
        /// SetDragType while hovering.
        /// </summary>
        int dragInterval = 0;
        DateTime dragFromTime;
        DateTime dragToTime;
        /// <summary>
        /// Pointer position taken on MouseDown. MouseMove scales the border's time against it.
        /// </summary>
        int dragPoint;
        DragType dragType = DragType.None;
        /// <summary>
        /// Left x of the indicator arrow in logical pixels; -1 means none has been placed since the
        /// mouse entered.
        /// </summary>
        int indiX;
        /// <summary>
        /// Minimum interval length in days. 0.06 days is 86.4 minutes.
        /// </summary>
        double minTimeInterval = 0.06;

        /// <summary>
        /// Snapshot taken on the first move of a drag, so Escape in KeyUp can restore the border.
        /// </summary>
        int oldDragInterval = 0;
        DateTime oldDragFromTime;
        DateTime oldDragToTime;
        DragType oldDragType = DragType.None;

        public override void MouseMove(object sender, MouseEventArgs e)
        {   if (Moving == Move.No)
            {   updateMouseVariables(e);
                SetDragType(LogicalX(e.X));        
                return;
                }

            // First move after MouseDown: remember the interval and its border times for an Escape
            // undo.
            if (Moving == Move.Init)
            {   oldDragInterval = dragInterval;
                oldDragType = dragType;
                oldDragFromTime = Intervals[dragInterval].fromTime;
                oldDragToTime = Intervals[dragInterval].toTime;
                Moving = Move.Moved;
                }
            // Capture keeps moves coming while the pointer leaves the control during a drag.
            canvas.GuiInstance.Capture = true;
            int newX = LogicalX(e.X);
            if (newX == dragPoint)
                return;
            Interval prevInt = Intervals[dragInterval];

            try
            {   if (dragType == DragType.Left)
                {   if (newX >= prevInt.toPx - 2)
                        return;
                    // Dragging Left border
                    DateTime newFromTime = prevInt.toTime.AddDays(-(double)(prevInt.toPx - dragPoint) / (prevInt.toPx - newX) * (prevInt.toTime - dragFromTime).TotalDays);
                    // The dragged interval must stay longer than minTimeInterval.
                    if (newFromTime.AddDays(minTimeInterval) >= prevInt.toTime)
                        return;
                    // The left neighbour shares this border: it must also stay longer than
                    // minTimeInterval, and it takes the new time as its end.
                    if (dragInterval > 0)
                    {   if (Intervals[dragInterval - 1].fromTime.AddDays(minTimeInterval) >= newFromTime)
                            return;
                        Intervals[dragInterval - 1].toTime = newFromTime;
                        }
                    // Both the cached array and the per-element property record get the new time,
                    // so later reads of BorderValues and the record agree.
                    borderValues[dragInterval] = newFromTime;
                    CmpProp[] cp = propertyValues[BorderValuesID].Value as CmpProp[];
                    cp[dragInterval].Value = newFromTime;
                    }
                else
                {   if (newX <= prevInt.fromPx + 2)
                        return;
                    // Dragging Right border
                    DateTime newToTime = prevInt.fromTime.AddDays(-(double)(prevInt.fromPx - dragPoint) / (prevInt.fromPx - newX) * (prevInt.fromTime - dragToTime).TotalDays);
                    if (newToTime <= prevInt.fromTime.AddDays(minTimeInterval))
                        return;
                    // The right neighbour, if any, starts at the moved border and must keep at
                    // least minTimeInterval.
                    if (dragInterval < Intervals.Length - 1)
                    {   if (Intervals[dragInterval + 1].toTime <= newToTime.AddDays(minTimeInterval))
                            return;
                        Intervals[dragInterval + 1].fromTime = newToTime;
                        }
                    borderValues[dragInterval + 1] = newToTime;
                    CmpProp[] cp = propertyValues[BorderValuesID].Value as CmpProp[];
                    cp[dragInterval + 1].Value = newToTime;
                    }
                }
            catch (Exception)
            { }
            // Intervals are rebuilt from borderValues, so the new border time takes effect for
            // painting and conversion.
            CreateIntervals();
            // The extra 2 and 1 pixels extend the repaint past the width and height.
            canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(left), RelativeY(top), PhyS(width)+2, PhyS(height)+1));
            updateMouseVariables(e);
            // Fires on every move that gets past the early returns above.
            ExecuteHandler("BordersChanging", true);
            }

        void SetDragType(int x)
        {
            // With no intervals, neither drag type nor indicator is changed.
            if (IntervalCount == 0) return;
            int oldIndiX = indiX;
            // Picks the first interval whose right edge is at or right of x. If x is right of all
            // intervals, dragInterval and the captured times keep their earlier values.
            for (int i=0; i<IntervalCount; i++)
            {   if (x > Intervals[i].toPx)
                    continue;
                dragInterval = i;
                dragFromTime = Intervals[i].fromTime;
                dragToTime = Intervals[i].toTime;
                break;
                }
            // A border whose expression is not Init cannot be dragged. If both of this interval's
            // borders are like that, no drag is offered.
            if (!valueExpressions.expressions[dragInterval].Init && !valueExpressions.expressions[dragInterval+1].Init)
            {   dragType = DragType.None;
                return;
                }
            // With one fixed border the other is chosen. Otherwise the nearer border wins and Alt
            // flips it. Example: an interval from 100 to 200 with x at 130 gives Left, or Right
            // with Alt.
            if (!valueExpressions.expressions[dragInterval].Init)
                dragType = DragType.Right;
            else if (!valueExpressions.expressions[dragInterval+1].Init)
                dragType = DragType.Left;
            else if (x - Intervals[dragInterval].fromPx < Intervals[dragInterval].toPx - x)
                dragType = SystemItems.AltPressed ? DragType.Right : DragType.Left;
            else
                dragType = SystemItems.AltPressed ? DragType.Left : DragType.Right;
           
            // The indicator sits 10 pixels left of the border, straddling it, except at the
            // ribbon's outer ends, where it is kept inside the ribbon.
            if (dragType == DragType.Left)
                indiX = dragInterval == 0 ? Intervals[dragInterval].fromPx + 2 : Intervals[dragInterval].fromPx - 10;
            else
                indiX = dragInterval == Intervals.Length - 1 ? Intervals[dragInterval].toPx - indiWidth : Intervals[dragInterval].toPx - 10;

            // Only a moved indicator needs repainting; both the old and the new area are
            // invalidated.
            if (oldIndiX == indiX)
                return;
            canvas.GuiInstance.Invalidate(new Rectangle( RelativeX(oldIndiX), RelativeY(top+indiTop), PhyS(indiWidth), PhyS(indiHeight)));
            canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(indiX), RelativeY(top + indiTop), PhyS(indiWidth), PhyS(indiHeight)));
        }

        public override void MouseDown(object sender, MouseEventArgs e)
        {   dragPoint = SystemItems.MouseX;
            SetDragType(LogicalX(e.X));
            // A drag begins only when a draggable border is under the pointer. MouseMove then
            // takes the undo snapshot.
            if (dragType != DragType.None)
                Moving = Move.Init;
            }

        public override void MouseUp(object sender, MouseEventArgs e)
        {   if (Moving == Move.Moved)
            {   // Generate target change event
                ExecuteHandler("BordersChanged", true);
                }
            Moving = Move.No;
            canvas.GuiInstance.Capture = false;
            }

        /// <summary>
        /// Exposes the BordersChanged handler so it can also be run directly; MouseUp and an Escape
        /// undo raise it as well.
        /// </summary>
        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = -9, PropertyCategory = "EventHandler", ReadOnly = false, ShortHelp = "Occurs when user has dragged a ribbon or a border.")]
        public void BordersChanged(object sender, EventArgs e)
        { ExecuteHandler("BordersChanged", true); }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = -10, PropertyCategory = "EventHandler", ReadOnly = false, ShortHelp = "Occurs repeatedly while user drags a ribbon or a border.")]
        public void BordersChanging(object sender, EventArgs e)
        { ExecuteHandler("BordersChanging", true); }

        /// <summary>
        /// Takes key focus so Alt presses reach KeyDown and KeyUp, and saves the previous holder to
        /// give it back on leave. indiX -1 makes the next SetDragType see a change and paint the
        /// indicator.
        /// </summary>
        public override void MouseEnter(object sender, EventArgs e)
        {   oldKeyFocus = GetKeyFocus(this);
            SetKeyFocus();
            canvas.GuiInstance.Cursor = Cursors.NoMoveHoriz;
            indiX = -1;
            ExecuteHandler("MouseEnter", true);
            }
        
        public override void MouseLeave(object sender, EventArgs e)
        {   canvas.GuiInstance.Cursor = Cursors.Arrow;
            canvas.GuiInstance.Capture = false;
            Moving = Move.No;

            if (oldKeyFocus != null)
                oldKeyFocus.SetKeyFocus();
            // Clear the ^ or v indicator
            Canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(indiX), RelativeY(top+indiTop), PhyS(indiWidth), PhyS(indiHeight)));
            // With None, Paint skips the indicator.
            dragType = DragType.None;
            indiX = -1;
            ExecuteHandler("MouseLeave", true);
            }


        /// <summary>
        /// A change in Alt state picks the drag border again, so the indicator flips at once. Other
        /// keys go to the base handler.
        /// </summary>
        public override void KeyDown(object sender, KeyEventArgs e)
        {   if (e.Alt != SystemItems.AltPressed)
            {   SystemItems.AltPressed = e.Alt;
                SetDragType(SystemItems.MouseX);
                }
            else
                base.KeyDown(sender, e);
            }

        public override void KeyUp(object sender, KeyEventArgs e)
        {   if (e.KeyCode == Keys.Escape)
            {   // The per-element property record is restored too, as MouseMove wrote it.
                CmpProp[] cp = propertyValues[BorderValuesID].Value as CmpProp[];
                if (oldDragType == DragType.Left)
                   cp[oldDragInterval].Value = borderValues[oldDragInterval] = oldDragFromTime;
               else if (oldDragType == DragType.Right)
                    cp[oldDragInterval + 1].Value = borderValues[oldDragInterval + 1] = oldDragToTime;
                else
                    return;
                // Rebuilds and repaints the intervals with the restored time, then reports the
                // change as BordersChanged.
                CreateIntervals();
                dragType = DragType.None;
                canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(left), RelativeY(top), PhyS(width)+2, PhyS(height)+1));
                // Generate target change event
                ExecuteHandler("BordersChanged", true);
                }
            else
            {   if (e.Alt != SystemItems.AltPressed)
                {   SystemItems.AltPressed = e.Alt;
                    SetDragType(SystemItems.MouseX);
                }
                base.KeyUp(sender, e);
            }
        }
        #endregion

        #region Methods

        [VisPropAtt(VisPropAtt.PropertyType.Method, null, ShowInitially = false, ShortHelp = "(dt) Pixel position for DateTime dt, e.g. Left: HPos(now()+10)")]
        public int HPos(object time)
        {   UpdateTimeScale(0);
            if (VisEngine.ExitNow != null) return 5;
            DateTime dt = DateTime.Now;
            // A value that cannot be converted to a date maps to the ribbon's left edge.
            try {dt = Convert.ToDateTime (time);}
                catch 
                {return this.left;}
            if (IntervalCount < 1) return left;
            // Uses the first interval whose to-time is later than dt. Times past the last border
            // fall through to the last interval. Example: borders at day 0, 10 and 20, with dt at
            // day 15, use interval 1.
            for (int i = 0; i < IntervalCount; i++)
            {   if (dt < Intervals[i].toTime)
                    return Intervals[i].TimeToPixel(dt);
                }
            return Intervals[IntervalCount - 1].TimeToPixel(dt);
            }

        [VisPropAtt(VisPropAtt.PropertyType.Method, null, ShowInitially = false, ShortHelp = "(x) DateTime corresponding to pixel position X on the Canvas.")]
        public DateTime TimeOfX(int pos)
		{   UpdateTimeScale(0);
            if (VisEngine.ExitNow != null)
                return DateTime.Now;
            if (IntervalCount < 1) return (DateTime.Now);
            for (int i = 0; i < IntervalCount; i++)
            {   if (pos < Intervals[i].toPx)
                    return (Intervals[i].PixelToTime(pos));
	                }
            return (Intervals[IntervalCount - 1].PixelToTime(pos));
	        }

        /// <summary>
        /// Set once UpdateTimeScale completes, so the intervals are built only once per cycle.
        /// </summary>
        bool tsUpdated = false;
        /// <summary>
        /// Restoring IntervalCount to 1000 lets the border getters clamp it again against possibly
        /// changed lengths.
        /// </summary>
        public override void ResetUpdated()
        {   tsUpdated = false;
            IntervalCount = 1000;
            base.ResetUpdated();
            }

        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' Calculated from BorderPixels (internal formula)", PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, ShortHelp = "Right is calculated from BorderPixels.", Position = 10)]
        public override int Right
        { get { UpdateTimeScale(RightID); return right; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' Calculated from BorderPixels (internal formula)", PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, ShortHelp = "Width is calculated from BorderPixels.", Position = 9)]
        public override int Width
        { get { UpdateTimeScale(WidthID); return width; } }

        /// <summary>
        /// The expression lists are read before the property getters, because BorderValues and
        /// BorderPixels may replace them with dummy lists, and reading later would undo that.
        /// </summary>
        public void UpdateTimeScale(int sourceID)
        {   if (tsUpdated == true) return;
            valueExpressions = tpl.valPropArray[BorderValuesID].expr as ExpressionList;
            pixelExpressions = tpl.valPropArray[BorderPixelsID].expr as ExpressionList;
            object temp = BorderValues;   // Make sure BorderValues has a value.
            // Each read may abort evaluation. tsUpdated is set only after all reads succeed, so an
            // aborted pass is retried on the next call.
            if (VisEngine.ExitNow != null) return;
            temp = BorderPixels;          // Make sure BorderPixels has a value.
            if (VisEngine.ExitNow != null) return;
            temp = ExtTagCanvases;        // Make sure ExtTagCanvases has a value.
            if (VisEngine.ExitNow != null) return;
            temp = Left;                  // Make sure Left has a value.
            if (VisEngine.ExitNow != null) return;
            tsUpdated = true;
            // A count mismatch is only logged. IntervalCount already holds the smaller count minus
            // one, so the extra entries are ignored.
            if (borderValues.Length != borderPixels.Length)
            {   ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, "BorderValues", "BorderValues and BorderPixels must have the same number of elements", null, Index());
                }
            
            if (IntervalCount < 1)
            {   Intervals = new Interval[0];
                return;
                }
            CreateIntervals();
            // Width is the offset of the last used border. Example: offsets 0, 100 and 200 give
            // width 200 and Right at left plus 200.
            base.Width = borderPixels[IntervalCount];
            base.Right = left + width;
            base.Height = height;
            // Each inner border, one fewer than the intervals, gets a DragableBorder at its pixel
            // position.
            for (int i = 0; i < Intervals.Length - 1; i++)
            {   Interval interval = Intervals[i];
                interval.dragableBorder = new DragableBorder(interval.toPx, this, i);
                }
            // Creates one tag-line object for each external canvas.
            foreach (ContainerComponent cont in extTagCanvases)
            {   new ExtTag(cont, this);
                }
            }

        /// <summary>
        /// Needs IntervalCount + 1 entries in both border arrays, which the getter clamps ensure.
        /// Offsets are shifted by left into canvas coordinates.
        /// </summary>
        public void CreateIntervals()
        {   Intervals = new Interval[IntervalCount];
            for (int i = 0; i < IntervalCount; i++)
            {   Intervals[i] = new Interval (borderValues[i], borderPixels[i]+left, borderValues[i+1], borderPixels[i+1]+left);
                }
            }

		public override void Paint(PaintEventArgs e)
		{	if (!visible)
				return;
            // HighSpeed skips antialiasing, so the 1-pixel tick lines stay sharp.
            e.Graphics.SmoothingMode = SmoothingMode.HighSpeed;
            Pen mainpen = new Pen(borderColor, 3);
            Pen largepen = new Pen(largeTagColor, 1);
            Pen smallpen = new Pen(smallTagColor, 1);
            Brush textbrush = new SolidBrush(Color.Black);
            Brush indibrush = new SolidBrush(Color.LightGreen);
            Pen indipen = new Pen(Color.Black, 1);
            for (int i = 0; i < Intervals.Length; i++)
			{	Interval interval = Intervals[i];
                Rectangle rect = new Rectangle(RelativeX(interval.fromPx), RelativeY(top), PhyS(interval.toPx - interval.fromPx) + 1, PhyS(height));
                Brush backbrush;
                // Intervals beyond the BackColors list use the component's own backColor.
                if (i < backColors.Length)
                    backbrush = new SolidBrush(backColors[i]);
                else
                    backbrush = new SolidBrush(backColor);
                e.Graphics.FillRectangle(backbrush, rect);

                // The top label row is drawn only for interval types that define a TopLabel
                // format.
                if (interval.intervalType.TopLabel != null)
                {
                    // The last tag serves only as the right limit of the label before it. Each
                    // label is clipped to the span up to the next tag, plus one pixel, without
                    // wrapping.
                    for (var tag=0; tag<interval.topTags.Count-1; tag++)
                       { Tag tag1 = interval.topTags[tag];
                            e.Graphics.DrawLine(largepen, RelativeX(tag1.pixel), RelativeY(top), RelativeX(tag1.pixel), RelativeY(top+topHeight));
                            int width = interval.topTags[tag+1].pixel - tag1.pixel + 1;
                            if (width > 0)
                              e.Graphics.DrawString(tag1.dt.ToString(interval.intervalType.TopLabel), labelFont, textbrush, new Rectangle(RelativeX(tag1.pixel+1), RelativeY(top+2), width, largeHeight), new StringFormat(StringFormatFlags.NoWrap));    
                    }
                }
				// Large ticks run from the top row's lower edge to the bottom; their labels are
				// clipped like the top labels.
				for (var tag=0; tag<interval.largeTags.Count-1; tag++)
				   { Tag tag1 = interval.largeTags[tag];
						e.Graphics.DrawLine(largepen, RelativeX(tag1.pixel), RelativeY(top + topHeight), RelativeX(tag1.pixel), RelativeY(top+height));
                        int width = interval.largeTags[tag+1].pixel - tag1.pixel + 1;
      					if (width > 0)
							e.Graphics.DrawString(tag1.dt.ToString(interval.intervalType.LargeTagLabel), labelFont, textbrush, new Rectangle(RelativeX(tag1.pixel+1), RelativeY(top+topHeight+2), width, largeHeight), new StringFormat(StringFormatFlags.NoWrap));    
					}
                // Small ticks fill only the bottom 8 pixels.
                foreach (Tag tag in interval.smallTags)
                    e.Graphics.DrawLine(smallpen, RelativeX(tag.pixel), RelativeY(top + topHeight + largeHeight), RelativeX(tag.pixel), RelativeY(top+height));
				}
            e.Graphics.DrawLine(smallpen, RelativeX(left), RelativeY(top+topHeight), RelativeX(left+width), RelativeY(top+topHeight));

            // Only inner borders get the 3-pixel dividers; the outer ends stay unmarked.
            for (int i = 0; i < Intervals.Length - 1; i++)
            {   Interval interval = Intervals[i];
                e.Graphics.DrawLine(mainpen, RelativeX(interval.toPx), RelativeY(top), RelativeX(interval.toPx), RelativeY(top + height));
                }

            int phyWeight = PhyS(borderWeight);
            if (borderWeight > 0)
                {   int dx = (borderWeight+1)/2;
                    e.Graphics.DrawRectangle(new Pen(borderColor, phyWeight),
                        RelativeX(left)-dx, RelativeY(top)-dx, PhyS(width) + phyWeight, PhyS(height) + phyWeight);
                    }

            // The indicator is shown only while the pointer is over a draggable border.
            if (dragType == DragType.None) return;
            // A double-headed arrow: tips at x+0 and x+20, shaft from x+5 to x+15. With integer
            // division, its y offsets are 6 at the tips, 1 and 11 at the heads, and 4 and 8 for
            // the shaft.
            PointF[] indiPoints = new PointF[]{ new PointF(RelativeX(indiX), RelativeY(top + indiTop+ indiHeight/2)), 
                    new PointF(RelativeX(indiX+indiWidth/4), RelativeY(top + indiTop+ indiHeight/10)),
                    new PointF(RelativeX(indiX+indiWidth/4), RelativeY(top + indiTop+ indiHeight*4/10)), 
                    new PointF(RelativeX(indiX+15), RelativeY(top + indiTop+ indiHeight*4/10)),
                    new PointF(RelativeX(indiX+15), RelativeY(top + indiTop + indiHeight/10)),
                    new PointF(RelativeX(indiX+20), RelativeY(top + indiTop+ indiHeight/2)),
                    new PointF(RelativeX(indiX+15), RelativeY(top + indiTop+ 11)),
                    new PointF(RelativeX(indiX+15), RelativeY(top + indiTop + 8)), 
                    new PointF(RelativeX(indiX+indiWidth/4), RelativeY(top + indiTop+ 8)),
                    new PointF(RelativeX(indiX+indiWidth/4), RelativeY(top + indiTop + 11)), 
                    new PointF(RelativeX(indiX), RelativeY(top + indiTop+ indiHeight/2))
                    };
            e.Graphics.DrawLines(indipen, indiPoints);
            e.Graphics.FillPolygon(indibrush, indiPoints);
            }
		#endregion
    }  // End HTimeScale
} // End Namespace
