/*
 * Draws a horizontal time ribbon split into zoom areas and lets the user drag the time borders
 * between them with the mouse. Each zoom area pairs a span of time between two BorderValues with a
 * span of pixels between two BorderPixels. The property getters evaluate their template lists
 * lazily, replace lists that are too short or not increasing, and lower IntervalCount to the
 * shorter list. UpdateTimeScale runs them once per update cycle, until ResetUpdated clears
 * tsUpdated, and then builds the Interval array, the width, the draggable borders and the tag
 * lines in the external canvases. HPos and TimeOfX convert between time and pixel through the
 * interval that holds the point. A drag runs through MouseDown, MouseMove and MouseUp, MouseEnter
 * takes key focus so Alt and Escape reach KeyDown and KeyUp, and Paint draws the backgrounds, tick
 * rows, labels, border lines and the arrow that shows which border a press would move.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using VisTool;

namespace TimeScale
{
    /// <summary>
    /// HTimeScale is LGHScroll with scaleable intervals.
    /// HTimeScale is closely connected to the VisHTimeScale property editor.
    /// </summary>
    [VisClassAtt(
      ToolboxCategory = "Control",
      ShortHelp = "Time ribbon with multiple zoom areas.",
      LongHelp = "Time ribbon with multiple zoom areas. User can drag the ribbon across the closest border.\r\nTag lines may extend into other canvases.",
      Icon = "timescale.png"
    )]
    public class HTimeScale : VisComponent
    {
        /// <summary>
        /// Size of the box that holds the double-arrow drag indicator; Paint draws the arrow 20
        /// pixels wide and 10 high inside it, and SetDragType and MouseLeave invalidate exactly
        /// this box at indiX.
        /// </summary>
        const int indiWidth = 22;
        const int indiHeight = 12;

        /// <summary>
        /// Vertical layout of the 42-pixel ribbon: the top label row spans 0..18, the large tick
        /// row spans 18..42 with its labels in the first 16 pixels, small ticks fill the last 8
        /// pixels (34..42), and the indicator sits at 30..42.
        /// </summary>
        const int topHeight = 18;
        const int largeHeight = 16;
        const int smallHeight = 8;
        const int height = 42;
        const int indiTop = 30;

        /// <summary>
        /// Declared before the width fields below because static initializers run in text order, so
        /// the font exists when the measuring methods are called.
        /// </summary>
        static Font labelFont = new Font("Arial", 8, FontStyle.Regular);
        /// <summary>
        /// Each width is the widest measured label of its kind plus 2 pixels, computed once when
        /// the class is first used.
        /// </summary>
        public static float yearLabelWidth = calculateYearLabel() + 2;
        public static float monthLabelWidth = calculateMonthLabel() + 2;
        public static float dayLabelWidth = calculateDayLabel() + 2;

        /// <summary>
        /// Measures a four-digit year with the label font on a 1x1 bitmap, which supplies a
        /// Graphics without a window, and rounds to the nearest pixel by adding 0.5 before
        /// truncating.
        /// </summary>
        static int calculateYearLabel()
        {
            Bitmap bmp = new Bitmap(1, 1);
            Graphics g = Graphics.FromImage(bmp);
            return (int)(g.MeasureString("9999", labelFont).Width + 0.5);
        }

        static int calculateMonthLabel()
        {
            Bitmap bmp = new Bitmap(1, 1);
            Graphics g = Graphics.FromImage(bmp);
            int max = 0;
            for (int month = 1; month < 13; month++)
            {
                // Abbreviated month names come from the current culture, so the result is the
                // widest of the 12 names; the year and day are fixed and only the month varies.
                string label = new DateTime(2014, month, 1).ToString("MMM");
                int w = (int)(g.MeasureString(label, labelFont).Width + 0.5);
                if (w > max)
                    max = w;
            }
            return max;
        }

        static int calculateDayLabel()
        {
            Bitmap bmp = new Bitmap(1, 1);
            Graphics g = Graphics.FromImage(bmp);
            int max = 0;
            // Only days 10..31 are measured because two-digit day numbers are the widest; the
            // custom format "d " gives the day number followed by a space, e.g. "23 ".
            for (int day = 10; day < 32; day++)
            {
                string label = new DateTime(2014, 1, day).ToString("d ");
                int w = (int)(g.MeasureString(label, labelFont).Width + 0.5);
                if (w > max)
                    max = w;
            }
            return max;
        }

        /// <summary>
        /// One entry per zoom area, rebuilt by CreateIntervals from borderValues and borderPixels
        /// with pixel positions already shifted by left; after each rebuild its length equals
        /// IntervalCount.
        /// </summary>
        public Interval[] Intervals;

        /// <summary>
        /// Component that held key focus before the mouse entered, given focus back in MouseLeave.
        /// </summary>
        VisComponent oldKeyFocus;

        /// <summary>
        /// Expression lists behind BorderValues and BorderPixels; SetDragType reads the Init flag
        /// of each value expression to decide whether that border can be dragged.
        /// </summary>
        public ExpressionList valueExpressions = null;
        public ExpressionList pixelExpressions = null;

        /// <summary>
        /// Number of intervals, starting at 1000 as an upper bound that the BorderValues and
        /// BorderPixels getters lower to their element count minus one; with 3 values and 4 pixels
        /// it ends at 2.
        /// </summary>
        int IntervalCount = 1000;

        /// <summary>Property ID for BordersValues</summary>
        public static int BorderValuesID;
        /// <summary>Property ID for BorderPixels</summary>
        public static int BorderPixelsID;
        /// <summary>Property ID for BackColors</summary>
        public static int BackColorsID;
        /// <summary>Property ID for LargeTagColor</summary>
        public static int LargeTagColorID;
        /// <summary>Property ID for SmallTagColor</summary>
        public static int SmallTagColorID;
        /// <summary>Property ID for ExtTagCanvases</summary>
        public static int ExtTagCanvasesID;
        /// <summary>Property ID for ExtLargeTagColor</summary>
        public static int ExtLargeTagColorID;

        /// <summary>Property ID for ExtLargeTagWeight</summary>
        public static int ExtLargeTagWeightID;
        /// <summary>Property ID for ExtLargeTagStyle</summary>
        public static int ExtLargeTagStyleID;

        /// <summary>Property ID for ExtSmallTagColor</summary>
        public static int ExtSmallTagColorID;
        /// <summary>Property ID for ExtSmallTagWeight</summary>
        public static int ExtSmallTagWeightID;
        /// <summary>Property ID for ExtSmallTagStyle</summary>
        public static int ExtSmallTagStyleID;

        /// <summary>The points in time of the borders, e.g. Now()-100, Now(), Now()+100</summary>
        public DateTime[] borderValues = new DateTime[0];

        /// <summary>The pixel positions of the borders relative to my Left, e.g. 0, 100, 200</summary>
        public int[] borderPixels = new int[0];

        /// <summary>Colors of the zoom areas, e.g. Color.LightGray, Color.Green, Color.Yellow. Default: White.</summary> 
        public Color[] backColors = new Color[0];

        /// <summary>Color of the large tick marks Default: Color.Black.</summary>
        public Color largeTagColor = Color.Black;
        /// <summary>Color of the small tick marks Default: Color.Black.</summary>
        public Color smallTagColor = Color.Black;

        /// <summary>Canvases where tag lines will appear, e.g. grid1!Cell(1, 1), grid1!Cell(1,2). Tag lines have zOrder= -10</summary>
        public ContainerComponent[] extTagCanvases = new ContainerComponent[0];

        /// <summary>Color of the large tag lines, e.g. Color.Red</summary>
        public Color extLargeTagColor = Color.Gray;
        /// <summary>Width of the large tag lines, e.g. 2. Make width zero to avoid the lines.</summary>
        public int extLargeTagWeight = 1;
        /// <summary>Style of the large tag lines, e.g."Dot", "Dash", "DashDot". Default "Solid"</summary>
        public DashStyle extLargeTagStyle = DashStyle.Solid;

        /// <summary>Color of the small tag lines, e.g. Color.Green</summary>
        public Color extSmallTagColor = Color.LightGray;
        /// <summary>Width of the small tick lines, e.g. 1. Make width zero to avoid the lines.</summary>
        public int extSmallTagWeight = 1;
        /// <summary>Style of the small tag lines, e.g."Dot", "Dash", "DashDot". Default "Solid"</summary>
        public DashStyle extSmallTagStyle = DashStyle.Solid;

        /// <summary>
        /// Index of the interval under the mouse and which of its two borders a drag would move,
        /// both set by SetDragType.
        /// </summary>
        int dragInterval = 0;
        public enum DragType { Left, Right, None }
        DragType dragType = DragType.None;

        /// <summary>
        /// Snapshot taken on the first MouseMove of a drag, used by KeyUp to undo it with Escape;
        /// it is not cleared when the drag ends, so Escape after MouseUp still restores that last
        /// drag.
        /// </summary>
        int oldDragInterval = 0;
        DragType oldDragType = DragType.None;

        /// <summary>Minimum time interval (in days) between two borders while dragging</summary>
        double minTimeInterval = 0.06;

        /// <summary>
        /// Set once UpdateTimeScale has built the intervals, so later calls in the same cycle
        /// return at once; ResetUpdated clears it.
        /// </summary>
        bool tsUpdated = false;

        /// <summary>Constructor</summary>
        public HTimeScale(int targetCount, DataRow row, Template tpl)
            : base(targetCount, row, tpl)
        {
            // The ribbon height is fixed; Paint uses the border colour for the interval border
            // lines and the frame, and a weight of 0 means no frame is drawn.
            Height = height;
            borderColor = Color.Orange;
            borderWeight = 0;
        }

        /// <summary>Reset update flags</summary>
        public override void ResetUpdated()
        {
            // Clearing the flag makes the next UpdateTimeScale rebuild everything, and
            // IntervalCount must go back to 1000 because the getters can only lower it, so a list
            // that gained elements would otherwise stay capped at the old count.
            tsUpdated = false;
            IntervalCount = 1000;
            base.ResetUpdated();
        }




        // Properties for editor
        //--------------------

        #region PropertyDefinition
        [VisPropAtt(VisPropAtt.PropertyType.Calculated, " ' Constant",
            ReadOnly = true, ShowInitially = false,
            ShortHelp = "Height is computed automatically.",
            PropertyCategory = "Common", Position = 6)]
        /// <summary>Height (in pixels)</summary>
        public override int Height
        {
            get
            {
                // Writes the constant back through the inherited setter, so the stored height is
                // reset to 42 whenever it is read.
                Height = height;
                return height;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Calculated, " ' Calculated from BorderPixels (internal formula)",
            ReadOnly = true, ShowInitially = false,
            ShortHelp = "Width is calculated from BorderPixels.",
            PropertyCategory = "Common", Position = 9)]
        /// <summary>Width (in pixels)</summary>
        public override int Width
        {
            // The width is only known after UpdateTimeScale has set it from borderPixels, so
            // reading it triggers that build first; Right works the same way.
            get { UpdateTimeScale(WidthID); return width; }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Calculated, " ' Calculated from BorderPixels (internal formula)",
            ReadOnly = true, ShowInitially = false,
            ShortHelp = "Right is calculated from BorderPixels.",
            PropertyCategory = "Common", Position = 10)]
        /// <summary>Right (in pixels)</summary>
        public override int Right
        {
            get { UpdateTimeScale(RightID); return right; }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Time, "Now()-100, Now(), Now()+100",
            ShowInitially = true, Position = 1,
            ShortHelp = "The points in time of the borders. Example: 100 days before and after Now: Now()-100, Now(), Now()+100")]
        /// <summary>The points in time of the borders, e.g. Now()-100, Now(), Now()+100</summary>
        public DateTime[] BorderValues
        {
            get
            {
                // Once the property counts as evaluated in this cycle, the cached array is
                // returned without evaluating the template expressions again.
                CmpProp p = propertyValues[BorderValuesID];
                if (p.state >= VisProp.State.Evaluated)
                    return borderValues;

                // The list expression is evaluated through the template's property entry and
                // flattened to an object array.
                TplProperty tp = tpl.valPropArray[BorderValuesID];
                object[] os = toArray(EvalListProp(tp, p));
                // While the engine is exiting the getter returns null before touching
                // borderValues, which is why callers check ExitNow before using the result.
                if (VisEngine.ExitNow != null)
                    return null;

                // With fewer than two values no interval can exist, so the error is logged and
                // three borders 100 days apart around today are used, with a list of three
                // draggable dummy expressions replacing valueExpressions.
                if (os.Length < 2)
                {
                    ErrorLog.Log(ErrorMode.StopApplication, Priority.Medium, VisEngine.curTemplate, "BorderValues",
                        "There must be at least two BorderValues", null, Index());
                    borderValues = new DateTime[3] { SystemItems.Date().AddDays(-100), SystemItems.Date(), SystemItems.Date().AddDays(100) };
                    os = new object[3] { borderValues[0], borderValues[1], borderValues[2] };
                    valueExpressions = DummyList(3);
                }
                else if (os.Length != borderValues.Length)
                    borderValues = new DateTime[os.Length];

                // The array above is reallocated only when the count changes and is otherwise
                // reused in place; each element is converted with today as fallback.
                for (int i = 0; i < borderValues.Length; i++)
                {
                    borderValues[i] = toDateTime(os[i], SystemItems.Date());
                    // A value not larger than the one before is logged and set one day past it,
                    // e.g. 5 Jan followed by 3 Jan becomes 5 Jan, 6 Jan, which keeps every
                    // interval's time span positive.
                    if (i > 0 && borderValues[i - 1] >= borderValues[i])
                    {
                        ErrorLog.Log(ErrorMode.StopApplication, Priority.Medium, VisEngine.curTemplate, "BorderValues",
                        "BorderValues must be increasing. Number " + i + " is not larger than number " + (i - 1), null, Index());
                        borderValues[i] = borderValues[i - 1].AddDays(1);
                    }
                }
                // Caps IntervalCount at one less than the number of borders; BorderPixels applies
                // the same cap, so the shorter of the two lists decides.
                if (IntervalCount + 1 > borderValues.Length)
                    IntervalCount = borderValues.Length - 1;
                return borderValues;
            }
        }


        /// <summary>
        /// Builds count expressions with Init set to true, which SetDragType treats as draggable,
        /// so every fallback border can be moved.
        /// </summary>
        private static ExpressionList DummyList(int count)
        {
            ExpressionList res = new ExpressionList();
            for (int ix = 0; ix < count; ix++)
            {
                Expression e = new Expression();
                e.Init = true;
                res.Add(e);
            }
            return res;
        }

        [VisPropAtt(VisPropAtt.PropertyType.Int, "0, 100, 200",
            ShowInitially = true, Position = 2,
            ShortHelp = "The pixel positions of the borders relative to my Left, e.g. 0, 100, 200")]
        /// <summary>The pixel positions of the borders relative to my Left, e.g. 0, 100, 200</summary>
        public int[] BorderPixels
        {
            get
            {
                CmpProp p = propertyValues[BorderPixelsID];
                if (p.state >= VisProp.State.Evaluated)
                    return borderPixels;

                TplProperty tp = tpl.valPropArray[BorderPixelsID];
                object[] os = toArray(EvalListProp(tp, p));
                // On engine exit a single zero is returned rather than null, and borderPixels is
                // left untouched.
                if (VisEngine.ExitNow != null)
                    return new int[1];

                // Fallback pixel borders 0, 100, 200 with three dummy expressions, matching the
                // three fallback borders of BorderValues.
                if (os.Length < 2)
                {
                    ErrorLog.Log(ErrorMode.StopApplication, Priority.Medium, VisEngine.curTemplate, "BorderPixels",
                        "There must be at least two BorderPixels", null, Index());
                    borderPixels = new int[3] { 0, 100, 200 };
                    os = new object[3] { 0, 100, 200 };
                    pixelExpressions = DummyList(3);
                }
                else if (os.Length != borderPixels.Length)
                    borderPixels = new int[os.Length];

                for (int i = 0; i < borderPixels.Length; i++)
                {
                    borderPixels[i] = toInt32(os[i], 0);
                    if (i > 0 && borderPixels[i - 1] >= borderPixels[i])
                    {
                        ErrorLog.Log(ErrorMode.StopApplication, Priority.Medium, tpl, "BorderValues",
                        "BorderPixels must be increasing. Number " + i + " is not larger than number " + (i - 1), null, Index());
                        // A pixel not larger than the one before is placed 100 past it, e.g. 0,
                        // 100, 50 becomes 0, 100, 200.
                        borderPixels[i] = borderPixels[i - 1] + 100;
                    }
                }
                if (IntervalCount + 1 > borderPixels.Length)
                    IntervalCount = borderPixels.Length - 1;
                return borderPixels;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Color, "Color.Gray, Color.White, Color.White, Color.White",
            ShowInitially = false, Position = 3,
            ShortHelp = "Colors of the zoom areas, e.g. Color.LightGray, Color.Green, Color.Yellow. Default: White.")]
        public Color[] BackColors
        {
            get
            {
                CmpProp p = propertyValues[BackColorsID];
                if (p.state >= VisProp.State.Evaluated)
                    return backColors;

                TplProperty tp = tpl.valPropArray[BackColorsID];
                object[] os = toArray(EvalListProp(tp, p));
                if (VisEngine.ExitNow != null)
                    return new Color[1];

                // Any number of colours is accepted and entries that cannot be converted become
                // White; Paint uses the component's backColor for intervals beyond the end of this
                // array.
                if (os.Length != backColors.Length)
                {
                    backColors = new Color[os.Length];
                }
                for (int i = 0; i < os.Length; i++)
                {
                    backColors[i] = toColor(os[i], Color.White);
                }
                return backColors;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Color, null,
            ShowInitially = false, Position = 4,
            ShortHelp = "Color of the large tick marks Default: Color.Black.")]
        /// <summary>Color of the large tick marks Default: Color.Black.</summary>
        public Color LargeTagColor
        {
            set { largeTagColor = value; this.SetUpdated(ref propertyValues[LargeTagColorID]); }
            get
            {
                CmpProp p = propertyValues[LargeTagColorID];
                if (p.state >= VisProp.State.Evaluated)
                    return largeTagColor;

                // Assigning through the setter rather than the field also runs SetUpdated on the
                // property's entry; the other single-value getters below follow the same pattern.
                LargeTagColor = toColor(EvalProp(LargeTagColorID, Color.Black), Color.Black);
                return largeTagColor;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Color, null,
            ShowInitially = false, Position = 5,
            ShortHelp = "Color of the small tick marks Default: Color.Black.")]
        /// <summary>Color of the small tick marks Default: Color.Black.</summary>
        public Color SmallTagColor
        {
            get
            {
                CmpProp p = propertyValues[SmallTagColorID];
                if (p.state >= VisProp.State.Evaluated)
                    return smallTagColor;

                SmallTagColor = toColor(EvalProp(SmallTagColorID, Color.Black), Color.Black);
                return smallTagColor;
            }
            set { smallTagColor = value; this.SetUpdated(ref propertyValues[SmallTagColorID]); }
        }

        [VisPropAtt(VisPropAtt.PropertyType.ContainerArray, null,
                ShowInitially = false, Position = 10,
            ShortHelp = "Canvases where tag lines will appear, e.g. grid1!Cell(1, 1), grid1!Cell(1,2). Tag lines have zOrder= -10")]
        /// <summary>Canvases where tag lines will appear, e.g. grid1!Cell(1, 1), grid1!Cell(1,2). Tag lines have zOrder= -10</summary>
        public ContainerComponent[] ExtTagCanvases
        {
            get
            {
                CmpProp p = propertyValues[ExtTagCanvasesID];
                if (p.state >= VisProp.State.Evaluated)
                    return extTagCanvases;

                TplProperty tp = tpl.valPropArray[ExtTagCanvasesID];
                object[] os = toArray(EvalListProp(tp, p));
                if (VisEngine.ExitNow != null)
                    return null;

                if (os.Length != extTagCanvases.Length)
                    extTagCanvases = new ContainerComponent[os.Length];

                for (int i = 0; i < extTagCanvases.Length; i++)
                {
                    // Each element is converted to a canvas with null as fallback; UpdateTimeScale
                    // creates one ExtTag per element of this array.
                    extTagCanvases[i] = toCanvas(os[i], null);
                }
                return extTagCanvases;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Color, null,
            ShowInitially = false, Position = 11,
            ShortHelp = "Color of the large tag lines, e.g. Color.Red", LongHelp = "Color of the large tick lines, e.g. Color.Red")]
        /// <summary>Color of the large tag lines, e.g. Color.Red</summary>
        public Color ExtLargeTagColor
        {
            get
            {
                CmpProp p = propertyValues[ExtLargeTagColorID];
                if (p.state >= VisProp.State.Evaluated)
                    return extLargeTagColor;

                ExtLargeTagColor = toColor(EvalProp(ExtLargeTagColorID, Color.Gray), Color.Gray);
                return extLargeTagColor;
            }
            set { extLargeTagColor = value; this.SetUpdated(ref propertyValues[ExtLargeTagColorID]); }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Int, null,
            ShowInitially = false, Position = 12,
            ShortHelp = "Width of the large tag lines, e.g. 2. Make width zero to avoid the lines.")]
        /// <summary>Width of the large tag lines, e.g. 2. Make width zero to avoid the lines.</summary>
        public int ExtLargeTagWeight
        {
            get
            {
                CmpProp p = propertyValues[ExtLargeTagWeightID];
                if (p.state >= VisProp.State.Evaluated)
                    return extLargeTagWeight;

                // Evaluated with 1 as both default and fallback.
                ExtLargeTagWeight = toPosInt32(EvalProp(ExtLargeTagWeightID, 1), 1);
                return extLargeTagWeight;
            }
            set { extLargeTagWeight = value; this.SetUpdated(ref propertyValues[ExtLargeTagWeightID]); }
        }

        [VisPropAtt(VisPropAtt.PropertyType.String, null,
            ShowInitially = false, Position = 13,
            ShortHelp = "Style of the large tag lines, e.g.\"Dot\", \"Dash\", \"DashDot\". Default \"Solid\"")]
        /// <summary>
        /// Style of the large tag lines, e.g. Dot, Dash
        /// </summary>
        public string ExtLargeTagStyle
        {
            get
            {
                CmpProp p = propertyValues[ExtLargeTagStyleID];
                // Unlike the other getters this one always returns the name of the current enum
                // value, so the result is Solid, Dash, DashDot or Dot whatever spelling was
                // evaluated.
                if (p.state < VisProp.State.Evaluated)
                    ExtLargeTagStyle = toString(EvalProp(ExtLargeTagStyleID, "Solid"), "Solid");
                return extLargeTagStyle.ToString();
            }
            set
            {
                // The text is trimmed and compared without regard to case, so " Dot " and "DOT"
                // both select Dot; any other text, including "DashDotDot", becomes Solid.
                if (string.Compare(value.Trim().ToLower(), "dash", true) == 0)
                    extLargeTagStyle = DashStyle.Dash;
                else
                    if (string.Compare(value.Trim().ToLower(), "dashdot", true) == 0)
                        extLargeTagStyle = DashStyle.DashDot;
                    else
                        if (string.Compare(value.Trim().ToLower(), "dot", true) == 0)
                            extLargeTagStyle = DashStyle.Dot;
                        else
                            extLargeTagStyle = DashStyle.Solid;
                this.SetUpdated(ref propertyValues[ExtLargeTagStyleID]);
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Color, null,
            ShowInitially = false, Position = 21,
            ShortHelp = "Color of the small tag lines, e.g. Color.Green")]
        /// <summary>Color of the small tag lines, e.g. Color.Green</summary>
        public Color ExtSmallTagColor
        {
            get
            {
                CmpProp p = propertyValues[ExtSmallTagColorID];
                if (p.state >= VisProp.State.Evaluated)
                    return extSmallTagColor;

                ExtSmallTagColor = toColor(EvalProp(ExtSmallTagColorID, Color.LightGray), Color.LightGray);
                return extSmallTagColor;
            }
            set { extSmallTagColor = value; this.SetUpdated(ref propertyValues[ExtSmallTagColorID]); }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Int, null,
            ShowInitially = false, Position = 22,
            ShortHelp = "Width of the small tick lines, e.g. 1. Make width zero to avoid the lines.")]
        /// <summary>Width of the small tick lines, e.g. 1. Make width zero to avoid the lines.</summary>
        public int ExtSmallTagWeight
        {
            get
            {
                CmpProp p = propertyValues[ExtSmallTagWeightID];
                if (p.state >= VisProp.State.Evaluated)
                    return extSmallTagWeight;

                ExtSmallTagWeight = toPosInt32(EvalProp(ExtSmallTagWeightID, 1), 1);
                return extSmallTagWeight;
            }
            set { extSmallTagWeight = value; this.SetUpdated(ref propertyValues[ExtSmallTagWeightID]); }
        }

        [VisPropAtt(VisPropAtt.PropertyType.String, null,
            ShowInitially = false, Position = 23,
            ShortHelp = "Style of the small tag lines, e.g.\"Dot\", \"Dash\", \"DashDot\". Default \"Solid\"")]
        /// <summary>
        /// Style of the small tag lines, e.g. Dot, Dash
        /// </summary>
        public string ExtSmallTagStyle
        {
            get
            {
                CmpProp p = propertyValues[ExtSmallTagStyleID];
                if (p.state < VisProp.State.Evaluated)
                    ExtSmallTagStyle = toString(EvalProp(ExtSmallTagStyleID, "Solid"), "Solid");
                return extSmallTagStyle.ToString();
            }
            set
            {
                // Same parsing as ExtLargeTagStyle: trimmed, case-insensitive, and unknown text
                // becomes Solid.
                if (string.Compare(value.Trim().ToLower(), "dash", true) == 0)
                    extSmallTagStyle = DashStyle.Dash;
                else
                    if (string.Compare(value.Trim().ToLower(), "dashdot", true) == 0)
                        extSmallTagStyle = DashStyle.DashDot;
                    else
                        if (string.Compare(value.Trim().ToLower(), "dot", true) == 0)
                            extSmallTagStyle = DashStyle.Dot;
                        else
                            extSmallTagStyle = DashStyle.Solid;
                this.SetUpdated(ref propertyValues[ExtSmallTagStyleID]);
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.EventHandler, null,
            ShortHelp = "Occurs when user has dragged a ribbon or a border.",
            PropertyCategory = "EventHandler", Position = -9, ReadOnly = false)]
        public void BordersChanged(object sender, EventArgs e)
        {
            // MouseUp and the Escape branch of KeyUp run the same named handler directly.
            ExecuteHandler("BordersChanged");
        }

        [VisPropAtt(VisPropAtt.PropertyType.EventHandler, null,
            ShortHelp = "Occurs repeatedly while user drags a ribbon or a border.",
            PropertyCategory = "EventHandler", Position = -10, ReadOnly = false)]
        public void BordersChanging(object sender, EventArgs e)
        {
            // MouseMove runs the same named handler after every step of a drag that gets past its
            // checks.
            ExecuteHandler("BordersChanging");
        }



        [VisPropAtt(VisPropAtt.PropertyType.Function, null, ShowInitially = false,
          ShortHelp = "(dt) Pixel position for DateTime dt, e.g. Left: HPos(now()+10)")]
        /// <summary>(dt)Compute pixel position for DateTime dt</summary>
        public int HPos(object time)
        {
            // Makes sure Intervals exists before it is searched; returns 5 while the engine is
            // exiting.
            UpdateTimeScale(0);
            if (VisEngine.ExitNow != null)
                return 5;

            DateTime dt = DateTime.Now;
            try
            {
                // Input that Convert.ToDateTime cannot convert makes the method return the
                // ribbon's left edge.
                dt = Convert.ToDateTime(time);
            }
            catch
            {
                return left;
            }

            if (IntervalCount < 1)
                return left;
            // Picks the first interval whose end time lies after dt, so a time before the first
            // border is converted by the first interval and a time at or after the last border
            // falls through to the last one. Example: borders 1 Jan, 1 Feb, 1 Mar and dt 15 Feb
            // select interval 1.
            for (int i = 0; i < IntervalCount; i++)
            {
                if (dt < Intervals[i].toTime)
                    return Intervals[i].TimeToPixel(dt);
            }
            return Intervals[IntervalCount - 1].TimeToPixel(dt);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Function, null, ShowInitially = false,
          ShortHelp = "(x) DateTime corresponding to pixel position X on the Canvas.")]
        /// <summary>(x) DateTime corresponding to pixel position X on the Canvas.</summary>
        public DateTime TimeOfX(int pos)
        {
            // Mirror of HPos: the first interval whose right pixel lies beyond pos converts it,
            // positions at or past the right end use the last interval, and with no intervals the
            // current time is returned.
            UpdateTimeScale(0);
            if (VisEngine.ExitNow != null)
                return DateTime.Now;

            if (IntervalCount < 1)
                return DateTime.Now;
            for (int i = 0; i < IntervalCount; i++)
            {
                if (pos < Intervals[i].toPx)
                    return Intervals[i].PixelToTime(pos);
            }
            return Intervals[IntervalCount - 1].PixelToTime(pos);
        }
        #endregion


        /// <summary>
        /// This test provided that the properties have not been changed since last call
        /// </summary>
        public void UpdateTimeScale(int sourceID)
        {
            // A return caused by ExitNow happens before tsUpdated is set, so the next call tries
            // the whole build again.
            if (tsUpdated)
                return;
            // The expression lists are read first because the getters below replace them with
            // dummy lists when they fall back to defaults.
            valueExpressions = tpl.valPropArray[BorderValuesID].expr as ExpressionList;
            pixelExpressions = tpl.valPropArray[BorderPixelsID].expr as ExpressionList;


            // Evaluating these getters fills borderValues, borderPixels and extTagCanvases and
            // sets IntervalCount; the rest of the method works on the fields.
            object o = BorderValues;  //Evaluate properties that are always in use
            if (VisEngine.ExitNow != null)
                return;
            o = BorderPixels;
            if (VisEngine.ExitNow != null)
                return;
            o = ExtTagCanvases;
            if (VisEngine.ExitNow != null)
                return;

            o = Left;  //To check recursion
            if (VisEngine.ExitNow != null)
                return;
            // Set before the rest of the build, so any call back into this method through the
            // Width or Right getters returns at once.
            tsUpdated = true;

            // A count mismatch is logged but the build goes on with the intervals that both lists
            // cover.
            if (borderValues.Length != borderPixels.Length)
            {
                ErrorLog.Log(ErrorMode.StopApplication, Priority.Medium, VisEngine.curTemplate, "BorderValues",
                    "BorderValues and BorderPixels must have the same number of elements", null, Index());
            }

            if (IntervalCount < 1)
            {
                Intervals = new Interval[0];
                return;
            }

            CreateIntervals();
            // The width is the pixel offset of the last used border, e.g. pixels 0, 100, 200 give
            // width 200, and Right follows from left.
            base.Width = borderPixels[IntervalCount];
            base.Right = left + width;
            base.Height = height;
            // Every interval except the last gets a draggable border at its right pixel, so n
            // intervals give n - 1 inner borders and the two outer ends get none.
            for (int i = 0; i < Intervals.Length - 1; i++)
            {
                Interval interval = Intervals[i];
                interval.dragableBorder = new DragableBorder(interval.toPx, this, i);
            }

            // One ExtTag per external canvas; the created objects are not kept in this class.
            foreach (ContainerComponent cc in extTagCanvases)
            {
                new ExtTag(cc, this);
            }
        }

        /// <summary>
        /// Create or recreate Intervals based on current BorderValues
        /// </summary>
        public void CreateIntervals()
        {
            // Pixel positions are made absolute by adding left, e.g. left 50 with pixels 0, 100,
            // 200 gives intervals 50..150 and 150..250. MouseMove and the Escape branch of KeyUp
            // call this after changing borderValues to rebuild every interval.
            Intervals = new Interval[IntervalCount];
            for (int i = 0; i < IntervalCount; i++)
            {
                Intervals[i] = new Interval(borderValues[i], borderPixels[i] + left, borderValues[i + 1], borderPixels[i + 1] + left);
            }
        }


        #region MovingAndDragging
        /// <summary>
        /// Left pixel of the drag indicator, or -1 when none has been placed since the mouse
        /// entered.
        /// </summary>
        int indiX;

        /// <summary>
        /// Capture is set while cursor is in LGHScroll
        /// </summary>
        public override void MouseMove(object sender, MouseEventArgs e)
        {
            // Without a drag in progress a move only updates the mouse state and which border the
            // indicator points at.
            if (Moving == Move.NotMoving)
            {
                updateMouseVariables(e);
                SetDragType(LogicalX(e.X));
                return;
            }

            //When Moving has just been set
            if (Moving == Move.TooEarly)
            {
                // First move after MouseDown: the interval, side and border times are saved so
                // Escape can restore them, and the state becomes Moving, which MouseUp needs in
                // order to report the change.
                oldDragInterval = dragInterval;
                oldDragType = dragType;
                oldDragFromTime = Intervals[dragInterval].fromTime;
                oldDragToTime = Intervals[dragInterval].toTime;
                Moving = Move.Moving; // Prevent event during drag to opposite side
            }

            // Capture keeps move events coming while the cursor leaves the component during the
            // drag.
            canvas.GuiInstance.Capture = true;
            int x = LogicalX(e.X);
            // dragPoint is the screen x saved at the press, so no step is taken while the cursor
            // is back at that point.
            if (x == dragPoint)
                return;

            Interval interval = Intervals[dragInterval];
            try
            {
                // Dragging the left border keeps the interval's pixels and its right time fixed
                // and rescales its time span so that the time grabbed at the press point stays
                // under the cursor.
                if (dragType == DragType.Left)
                {
                    // The cursor must stay more than 2 pixels left of the fixed right border,
                    // which keeps the divisor below positive.
                    if (x >= interval.toPx - 2)
                        return;
                    // Example: toPx 200, dragPoint 150, x 175 and a span of 10 days at the press
                    // give a new span of 50 / 25 * 10 = 20 days, so newTime is toTime minus 20
                    // days, and x 175 still shows toTime minus 5 days as at the press.
                    DateTime newTime = interval.toTime.AddDays(-(double)(interval.toPx - dragPoint) / (interval.toPx - x) * (interval.toTime - dragFromTime).TotalDays);
                    // Each interval must keep at least minTimeInterval, 0.06 days or about 86
                    // minutes; the same limit is checked for the neighbour.
                    if (newTime.AddDays(minTimeInterval) >= interval.toTime)
                        return;


                    if (dragInterval > 0)  // no left border
                    {
                        // The neighbour to the left ends at this border, so its end time moves
                        // too, unless that would leave it shorter than minTimeInterval, in which
                        // case the step is dropped.
                        if (Intervals[dragInterval - 1].fromTime.AddDays(minTimeInterval) >= newTime)
                            return;
                        Intervals[dragInterval - 1].toTime = newTime;
                    }
                    // The new time goes both to the field read by CreateIntervals and to the
                    // matching element of the property's evaluated value.
                    borderValues[dragInterval] = newTime;
                    CmpProp[] valueProps = propertyValues[BorderValuesID].Value as CmpProp[]; // BorderValues.Length can not have been changed (and therefore the element has shape)
                    valueProps[dragInterval].Value = newTime;
                }
                else
                {
                    // Mirror case for the right border: the left pixel and time stay fixed and the
                    // cursor must stay more than 2 pixels right of fromPx. Example: fromPx 100,
                    // dragPoint 150, x 125 and a 10-day span give a ratio of -50 / -25 = 2, so
                    // newTime is fromTime plus 20 days.
                    if (x <= interval.fromPx + 2)
                        return;
                    DateTime newTime = interval.fromTime.AddDays(-(double)(interval.fromPx - dragPoint) / (interval.fromPx - x) * (interval.fromTime - dragToTime).TotalDays);
                    if (newTime <= interval.fromTime.AddDays(minTimeInterval))
                        return;

                    if (dragInterval < Intervals.Length - 1)  // no right border
                    {
                        // The right neighbour starts at this border, so its start moves too,
                        // unless it would become shorter than minTimeInterval.
                        if (Intervals[dragInterval + 1].toTime <= newTime.AddDays(minTimeInterval))
                            return;
                        Intervals[dragInterval + 1].fromTime = newTime;
                    }
                    // Same double write as for the left border, one index further on because the
                    // right border of interval i is border i + 1.
                    borderValues[dragInterval + 1] = newTime;

                    CmpProp[] valueProps = propertyValues[BorderValuesID].Value as CmpProp[]; // BorderValues.Length can not have been changed (and therefore the element has shape)
                    valueProps[dragInterval + 1].Value = newTime;
                }
            }
            catch (Exception)
            { }

            // Any exception thrown above is discarded; except after an early return, the intervals
            // are then rebuilt from borderValues, the whole ribbon is repainted and
            // BordersChanging runs.
            CreateIntervals();
            canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(left), RelativeY(top), PhyS(width) + 2, PhyS(height) + 1));
            updateMouseVariables(e);
            ExecuteHandler("BordersChanging", true);
        }

        /// <summary>
        /// Border times of the dragged interval taken by SetDragType at the press, and the press x
        /// taken by MouseDown; they anchor the rescaling in MouseMove.
        /// </summary>
        DateTime dragFromTime;
        DateTime dragToTime;
        int dragPoint;

        DateTime oldDragFromTime;
        DateTime oldDragToTime;

        private void SetDragType(int x)
        {
            if (IntervalCount == 0)
                return;
            int oldX = indiX;
            // Finds the first interval whose right pixel is at or beyond x; if x lies right of
            // every interval, dragInterval keeps its previous value.
            for (int i = 0; i < IntervalCount; i++)
            {
                if (x <= Intervals[i].toPx)
                {
                    dragInterval = i;
                    dragFromTime = Intervals[i].fromTime;
                    dragToTime = Intervals[i].toTime;
                    break;
                }
            }

            // A border whose value expression has Init false is fixed; when both borders of the
            // interval are fixed nothing can be dragged.
            if (!valueExpressions.expressions[dragInterval].Init && !valueExpressions.expressions[dragInterval + 1].Init)
            {
                dragType = DragType.None; //Not moveable
                return;
            }

            // With one fixed border the other one is chosen; otherwise the nearer border wins and
            // Alt swaps the choice. Example: interval 100..200 and x 130 give distances 30 and 70,
            // so Left, or Right while Alt is held.
            if (!valueExpressions.expressions[dragInterval].Init)
                dragType = DragType.Right; //Not moveable
            else
                if (!valueExpressions.expressions[dragInterval + 1].Init)
                    dragType = DragType.Left; //Not moveable
                else if (x - Intervals[dragInterval].fromPx < Intervals[dragInterval].toPx - x)
                    dragType = (SystemItems.AltPressed ? DragType.Right : DragType.Left);
                else
                    dragType = (SystemItems.AltPressed ? DragType.Left : DragType.Right);

            // The indicator is centred on an inner border, 10 pixels left of it, but kept inside
            // the ribbon at the outer ends: 2 pixels in from the left edge, or a full indicator
            // width in from the right edge.
            if (dragType == DragType.Left)
                indiX = dragInterval == 0 ? Intervals[dragInterval].fromPx + 2 : Intervals[dragInterval].fromPx - 10;
            else
                indiX = dragInterval == Intervals.Length - 1 ? Intervals[dragInterval].toPx - indiWidth : Intervals[dragInterval].toPx - 10;

            // Only a changed position triggers a repaint, and both the old and the new indicator
            // box are invalidated.
            if (oldX == indiX)
                return;
            canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(oldX), RelativeY(top + indiTop), PhyS(indiWidth), PhyS(indiHeight)));
            canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(indiX), RelativeY(top + indiTop), PhyS(indiWidth), PhyS(indiHeight)));
        }

        /// <summary>Initiate a drag</summary>
        public override void MouseDown(object sender, MouseEventArgs e)
        {
            // The press point comes from SystemItems.MouseX and stays fixed for the whole drag,
            // while the border is chosen from the logical x of the event.
            dragPoint = SystemItems.MouseX;
            SetDragType(LogicalX(e.X));
            // Moving becomes TooEarly rather than Moving; the first MouseMove takes the snapshot
            // and switches it to Moving.
            if (dragType != DragType.None)
                Moving = Move.TooEarly;
        }

        /// <summary>
        /// End a drag and report changed borders
        /// </summary>
        public override void MouseUp(object sender, MouseEventArgs e)
        {
            // BordersChanged runs only if at least one MouseMove happened, so a plain click
            // reports nothing.
            if (Moving == Move.Moving)
            {
                ExecuteHandler("BordersChanged");
            }
            // Ending the drag also releases the capture taken by MouseMove.
            Moving = Move.NotMoving;
            canvas.GuiInstance.Capture = false;
        }
        #endregion

        /// <summary>
        /// Called when mouse enters canvas. May already be captured by another component
        /// </summary>
        public override void MouseEnter(object sender, EventArgs e)
        {
            // Key focus is taken so Alt and Escape reach KeyDown and KeyUp, and the previous owner
            // is kept so MouseLeave can hand it back.
            oldKeyFocus = GetKeyFocus(this);
            SetKeyFocus();
            canvas.GuiInstance.Cursor = Cursors.NoMoveHoriz;
            // Resetting indiX makes the next SetDragType see a changed position and draw the
            // indicator.
            indiX = -1;
            ExecuteHandler("MouseEnter");
        }

        /// <summary>
        /// React when mouse leaves canvas. Capture will remain if any mouse button is pressed. So no calls to MouseUp is expected.
        /// Recursion of this function will occur if oldKeyFocus has button up.
        /// </summary>
        public override void MouseLeave(object sender, EventArgs e)
        {
            // Ends any drag without running BordersChanged and gives key focus back to the
            // previous owner.
            canvas.GuiInstance.Cursor = Cursors.Arrow;
            canvas.GuiInstance.Capture = false;
            Moving = Move.NotMoving;
            if (oldKeyFocus != null)
                oldKeyFocus.SetKeyFocus();

            // The indicator box is repainted before dragType is cleared, and Paint draws no
            // indicator while dragType is None.
            Canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(indiX), RelativeY(top + indiTop), PhyS(indiWidth), PhyS(indiHeight)));
            dragType = DragType.None;
            indiX = -1;
            ExecuteHandler("MouseLeave");
        }



        /// <summary>
        /// Changes will be observed even if mouse does not move
        /// </summary>
        public override void KeyDown(object sender, KeyEventArgs e)
        {
            // Only a change of the Alt state is handled here, recomputing the border choice at the
            // current mouse position; other keys go to the base class.
            if (e.Alt != SystemItems.AltPressed)
            {
                SystemItems.AltPressed = e.Alt;
                SetDragType(SystemItems.MouseX);
            }
            else
            {
                base.KeyDown(sender, e);
            }
        }

        /// <summary>
        /// Changes will be observed even if mouse does not move
        /// </summary>
        public override void KeyUp(object sender, KeyEventArgs e)
        {
            // Escape restores the border time saved at the start of the last drag, rebuilds and
            // repaints the ribbon and runs BordersChanged; with no drag saved it does nothing, and
            // Escape is never passed to the base class.
            if (e.KeyCode == Keys.Escape)
            {
                if (oldDragType == DragType.Left)
                    borderValues[oldDragInterval] = oldDragFromTime;
                else
                    if (oldDragType == DragType.Right)
                        borderValues[oldDragInterval + 1] = oldDragToTime;
                    else
                        return;
                CreateIntervals();
                dragType = DragType.None;
                canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(left), RelativeY(top), PhyS(width) + 2, PhyS(height) + 1));
                ExecuteHandler("BordersChanged");
            }
            else
            {
                // A change of Alt on release is handled as in KeyDown, but here the base class
                // also receives the key.
                if (e.Alt != SystemItems.AltPressed)
                {
                    SystemItems.AltPressed = e.Alt;
                    SetDragType(SystemItems.MouseX);
                }
                base.KeyUp(sender, e);
            }

        }

        /// <summary>Paint component</summary>
        public override void Paint(PaintEventArgs e)
        {
            // Paint draws Intervals as the last CreateIntervals or UpdateTimeScale left them and
            // builds nothing itself.
            if (!visible)
                return;
            e.Graphics.SmoothingMode = SmoothingMode.HighSpeed;
            Pen borderPen = new Pen(borderColor, 3);
            Pen largeTagPen = new Pen(largeTagColor, 1);
            Pen smallTagPen = new Pen(smallTagColor, 1);
            Brush ribbonTagBrush = new SolidBrush(Color.Black);
            Brush indiBrush = new SolidBrush(Color.LightGreen);
            Pen indiPen = new Pen(Color.Black, 1);

            for (int i = 0; i < Intervals.Length;  i++)
            {
                Interval interval = Intervals[i];
                //Draw background color
                Rectangle r = new Rectangle(RelativeX(interval.fromPx), RelativeY(top), interval.toPx - interval.fromPx + 1, PhyS(height));

                // Intervals beyond the end of backColors use the component's backColor.
                Brush backBrush;
                if (i < backColors.Length)
                    backBrush = new SolidBrush(backColors[i]);
                else
                    backBrush = new SolidBrush(backColor);
                e.Graphics.FillRectangle(backBrush, r);
                backBrush.Dispose();

                // The top row is drawn only when the interval's type defines a TopLabel format.
                if (interval.intervalType.TopLabel != null)
                {
                    // Tags are drawn up to the second last one; the last tag only bounds the label
                    // of the tag before it.
                    for (int p = 0; p < interval.topTags.Count - 1; p++)
                    {
                        Tag tag = interval.topTags[p];
                        e.Graphics.DrawLine(largeTagPen, RelativeX(tag.pixel), RelativeY(top), RelativeX(tag.pixel), RelativeY(top + topHeight));
                        // The label is clipped to the space up to the next tag plus one pixel and
                        // is not wrapped, so a narrow gap shows a cut label instead of running
                        // into the next one; a width of zero or less skips the label.
                        int labelWidth = interval.topTags[p + 1].pixel - tag.pixel + 1;
                        if (labelWidth > 0)
                            e.Graphics.DrawString(tag.dt.ToString(interval.intervalType.TopLabel), labelFont, ribbonTagBrush, new Rectangle(RelativeX(tag.pixel + 1), RelativeY(top + 2), labelWidth, largeHeight), new StringFormat(StringFormatFlags.NoWrap));
                    }
                }

                for (int p = 0; p < interval.largeTags.Count - 1; p++)
                {
                    Tag tag = interval.largeTags[p];
                    e.Graphics.DrawLine(largeTagPen, RelativeX(tag.pixel), RelativeY(top + topHeight), RelativeX(tag.pixel), RelativeY(top + height));
                    int labelWidth = interval.largeTags[p + 1].pixel - tag.pixel + 1;
                    if (labelWidth > 0)
                        e.Graphics.DrawString(tag.dt.ToString(interval.intervalType.LargeTagLabel), labelFont, ribbonTagBrush, new Rectangle(RelativeX(tag.pixel + 1), RelativeY(top + topHeight + 2), labelWidth, largeHeight), new StringFormat(StringFormatFlags.NoWrap));
                }

                // Small tags have no labels and only cover the bottom 8 pixels.
                foreach (Tag tag in interval.smallTags)
                    e.Graphics.DrawLine(smallTagPen, RelativeX(tag.pixel), RelativeY(top + topHeight + largeHeight), RelativeX(tag.pixel), RelativeY(top + height));
            }
            // Separates the top label row from the tick rows across the whole width.
            e.Graphics.DrawLine(smallTagPen, RelativeX(left), RelativeY(top + topHeight), RelativeX(left + width), RelativeY(top + topHeight));
            // Only inner borders are drawn, after the tags and with the 3-pixel border pen, so
            // they stay visible over the ticks.
            for (int i = 0; i < Intervals.Length - 1; i++)
            {
                Interval interval = Intervals[i];
                e.Graphics.DrawLine(borderPen, RelativeX(interval.toPx), RelativeY(top), RelativeX(interval.toPx), RelativeY(top + height));
            }
            borderPen.Dispose();
            largeTagPen.Dispose();
            smallTagPen.Dispose();
            ribbonTagBrush.Dispose();

            int bweight = PhyS(borderWeight);
            if (borderWeight > 0)
            {
                // The frame is shifted outward by half its weight rounded up, e.g. weight 3 starts
                // it 2 pixels left of and above the ribbon.
                int halfWeight = (borderWeight + 1) / 2;
                using (Pen framePen = new Pen(borderColor, bweight))
                    e.Graphics.DrawRectangle(framePen, RelativeX(left) - halfWeight, RelativeY(top) - halfWeight, PhyS(width) + bweight, PhyS(height) + bweight);
            }

            // With no draggable border no indicator is drawn, and the indicator pen and brush are
            // disposed here because the method returns early.
            if (dragType == DragType.None)
            {
                indiPen.Dispose();
                indiBrush.Dispose();
                return;
            }
            // Outline of a horizontal double-headed arrow 20 pixels wide and 10 high, centred on
            // row indiTop + 6; the first point is repeated to close the outline.
            PointF[] ps = new PointF[]{ 
            new PointF(RelativeX(indiX + 0), RelativeY(top + indiTop + 6)), 
            new PointF(RelativeX(indiX + 5), RelativeY(top + indiTop + 1)),
            new PointF(RelativeX(indiX + 5), RelativeY(top + indiTop + 4)), 
            new PointF(RelativeX(indiX +15), RelativeY(top + indiTop + 4)),  
            new PointF(RelativeX(indiX +15), RelativeY(top + indiTop + 1)),
            new PointF(RelativeX(indiX +20), RelativeY(top + indiTop + 6)), 
            new PointF(RelativeX(indiX +15), RelativeY(top + indiTop +11)),
            new PointF(RelativeX(indiX +15), RelativeY(top + indiTop + 8)), 
            new PointF(RelativeX(indiX + 5), RelativeY(top + indiTop + 8)), 
            new PointF(RelativeX(indiX + 5), RelativeY(top + indiTop +11)),
            new PointF(RelativeX(indiX + 0), RelativeY(top + indiTop + 6))};
            // The fill is drawn after the outline and covers its inner half.
            e.Graphics.DrawLines(indiPen, ps);
            e.Graphics.FillPolygon(indiBrush, ps);
            indiPen.Dispose();
            indiBrush.Dispose();
        }
    }
}
