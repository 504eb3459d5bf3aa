/*
 * Builds tick marks for a horizontal time scale, along with the interactive and painting pieces
 * that use them. An Interval maps a time range linearly onto a pixel range, picks a row of
 * intervalTypes from its pixels per day, and fills top, large and small tag lists by stepping
 * nested calendar units. DragableBorder lets the user drag the boundary between two neighbouring
 * intervals; it writes the new pixel back into the scale's border data and rebuilds the intervals.
 * ExtTag paints the large and small tags of every interval as full-height lines on another
 * container.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using VisTool;

namespace TimeScale
{
    /// <summary>
    /// One row of the zoom table: the pixels-per-day threshold; the small, large and top units,
    /// each with how many units one step spans and how many steps repeat; and the date formats for
    /// large-tag and top labels.
    /// </summary>
    public struct IntervalType
    {   public double minPxPerDay;
        public UnitType sUnit; 
        public int sUnitCount, sUnitRepeat; 
        public UnitType lUnit; public int lUnitCount, lUnitRepeat; // if lUnitRepeat == 0: constant change in day length
        public UnitType tUnit; 
        public string LargeTagLabel;
        public string TopLabel;
        public IntervalType(double minPxPerDay, 
                     /* Small units */ UnitType sUnit, int sUnitCount, int sUnitRepeat, 
                     /* Large units*/ UnitType lUnit, int lUnitCount, int lUnitRepeat, 
                     /* Top units */ UnitType tUnit,
                     string LargeTagLabel, string TopLabel)
        {  
            this.minPxPerDay = minPxPerDay;
            this.sUnit = sUnit; this.sUnitCount = sUnitCount; this.sUnitRepeat = sUnitRepeat; 
            this.lUnit = lUnit; this.lUnitCount = lUnitCount; this.lUnitRepeat = lUnitRepeat;
            this.tUnit = tUnit;
            this.LargeTagLabel = LargeTagLabel;
            this.TopLabel = TopLabel;
        }
    }

    public class Interval
    {
        /// <summary>
        /// The time range and the pixel range it is drawn into; TimeToPixel and PixelToTime map
        /// between them linearly.
        /// </summary>
        public DateTime fromTime, toTime;
        public int fromPx, toPx;
        /// <summary>
        /// Columns per row: minPxPerDay, small unit/count/repeat, large unit/count/repeat, top
        /// unit, large-tag format, top-label format.
        /// </summary>
        public static IntervalType[] intervalTypes = new IntervalType[]
   { //                                   |   Small   | |   Large  | |Top|       |Label  |      MonthTag */
     new IntervalType(168*6,              UnitType.Minute,  15,4,   UnitType.Hour,  1 ,24, UnitType.Day, "HH:mm", "d.MMM yyyy"), 
     new IntervalType(168/1,              UnitType.Hour,    1, 6,   UnitType.Hour,    6, 4, UnitType.Day, "HH:mm", "d.MMM yyyy"), 
     new IntervalType(168/6,              UnitType.Hour,    6, 4,   UnitType.Day,     1, 0, UnitType.Month, "d ", "MMM yyyy"), 
     new IntervalType(HTimeScale.dayLabelWidth/1.0f,   UnitType.Hour,   12, 2,   UnitType.Day,     1, 0, UnitType.Month, "d ", "MMM yyyy"), 
     new IntervalType(Math.Max(HTimeScale.dayLabelWidth/5.0f,7),   UnitType.Day,     1, 5,   UnitType.Day,     5, 0, UnitType.Month, "d ", "MMM yyyy"), 
     new IntervalType(HTimeScale.dayLabelWidth/10.0f,  UnitType.Day,     5, 2,   UnitType.Day,    10, 0, UnitType.Month, "d ", "MMM yyyy"), 
     new IntervalType(HTimeScale.monthLabelWidth/30.0f,  UnitType.Day,     10, 3,   UnitType.Month,  1, 12, UnitType.Year, "MMM", "yyyy"), 
     new IntervalType(HTimeScale.monthLabelWidth/90.0f,  UnitType.Month,   1, 3,   UnitType.Month,  3, 4, UnitType.Year, "MMM", "yyyy"), 
     new IntervalType(0.07777778059244156, UnitType.Month,   3, 4,   UnitType.Year,   1, 1000, UnitType.None, "yyyy", null), 
     new IntervalType(0.019178081303834915,  UnitType.Year,    1, 5,   UnitType.Year,   5, 1000, UnitType.None, "yyyy", null), 
     new IntervalType(HTimeScale.yearLabelWidth/3650.0f,  UnitType.Year,    5, 2,   UnitType.Year,  10, 1000, UnitType.None, "yyyy", null), 
     new IntervalType(0.0019178082002326846, UnitType.Year,   10, 5,   UnitType.Year,  50, 1000, UnitType.None, "yyyy", null),
     new IntervalType(0.0009589041001163423, UnitType.Year,   20, 5,   UnitType.Year,  100, 1000, UnitType.None, "yyyy", null),
     new IntervalType(0.0003835616516880691, UnitType.Year,   50, 4,   UnitType.Year,  200, 1000, UnitType.None, "yyyy", null),
     new IntervalType(0.00019178082584403455, UnitType.Year,   100, 5,  UnitType.Year,  500, 1000, UnitType.None, "yyyy", null)
   };

        public List<Tag> topTags = new List<Tag>(10);
        public List<Tag> largeTags = new List<Tag>(20);
        public List<Tag> smallTags = new List<Tag>(50);
        public const float minPxPerTag = 7;
        /// <summary>
        /// Derived once in the constructor and used by both conversions.
        /// </summary>
        double pxsPerDay;
        public IntervalType intervalType;
        public DragableBorder dragableBorder;

        public Interval(DateTime fromTime, int fromPx, DateTime toTime, int toPx)
        {
            this.fromTime = fromTime; this.toTime = toTime;
            this.fromPx = fromPx; this.toPx = toPx;
            // Example: 700 pixels over 7 days gives 100 pixels per day. The division is in double,
            // so a zero-length time range yields an infinite or NaN rate, not an exception.
            pxsPerDay = (toPx - fromPx) / (toTime-fromTime).TotalDays;

            // Takes the first row whose minPxPerDay is at or below the rate; if no row qualifies,
            // the loop ends with the last row in intervalType.
            for (int i = 0; i < intervalTypes.Length; i++)
            {
                intervalType = intervalTypes[i];
                if (intervalType.minPxPerDay <= pxsPerDay) break;
            }

            // topStart rounds fromTime down to a boundary of the top unit, so stepping starts on a
            // calendar boundary; tags at or before fromTime are dropped by the checks below.
            DateTime topTag = topStart();


            //The first tag
            topTags.Add(new Tag(fromPx, fromTime));
            // Both lists start with fromPx here and end with toPx after the loop, whatever tags
            // lie between.
            largeTags.Add(new Tag(fromPx, fromTime));

            //Add the other tags
            DateTime nextTopTag;
            // One pass per top unit. Each pass emits large steps from the top tag and small steps
            // between them, keeping a tag only if it lies strictly inside (fromTime, toTime) and
            // before the next enclosing boundary.
            for (; topTag < toTime; topTag = nextTopTag)
            {
                if (topTag > fromTime) topTags.Add(new Tag(TimeToPixel(topTag), topTag));
                nextTopTag = AddUnit(topTag, intervalType.tUnit, 1);

                DateTime largeTag = topTag;
                // A zero lUnitRepeat derives the count from the current month: 31 days with
                // lUnitCount 5 gives 6. The loop runs lUnitRepeat + 1 times, and the nextTopTag
                // check drops any large tag past the month's end.
                int lUnitRepeat = intervalType.lUnitRepeat > 0 ? intervalType.lUnitRepeat :
                    DateTime.DaysInMonth(topTag.Year, topTag.Month) / intervalType.lUnitCount;
                for (int lUnitNo = 0; lUnitNo <= lUnitRepeat; lUnitNo++)
                {
                    if (largeTag > fromTime && largeTag < toTime && largeTag < nextTopTag)
                        largeTags.Add(new Tag(TimeToPixel(largeTag), largeTag));
                    DateTime nextLargeTag = AddUnit(largeTag, intervalType.lUnit, intervalType.lUnitCount);

                    DateTime smallTag = AddUnit(largeTag, intervalType.sUnit, intervalType.sUnitCount);
                    // Small ticks begin one small step after the large tag and stop before
                    // sUnitRepeat steps: 15-minute steps with repeat 4 inside an hour give :15,
                    // :30 and :45.
                    for (int sUnitNo = 1; sUnitNo < intervalType.sUnitRepeat; sUnitNo++)
                    {
                        if (smallTag > fromTime && smallTag < toTime && smallTag < nextLargeTag && smallTag < nextTopTag)
                            smallTags.Add(new Tag(TimeToPixel(smallTag), smallTag));
                        smallTag = AddUnit(smallTag, intervalType.sUnit, intervalType.sUnitCount);
                    }
                    largeTag = nextLargeTag;
                    // Stops the large steps early once they pass the end of the interval.
                    if (largeTag >= toTime) break;
                }
            }
            //The last tag
            topTags.Add(new Tag(toPx, toTime));
            largeTags.Add(new Tag(toPx, toTime));
        }

        /// <summary>
        /// Day, Month and Year truncate fromTime to the start of that unit. Any other top unit,
        /// None in the table, rounds the year down to a multiple of lUnitCount, clamped to year 1:
        /// with lUnitCount 50, 1987 becomes 1950.
        /// </summary>
        DateTime topStart()
        {
            switch (intervalType.tUnit)
            {
                case UnitType.Day: return new DateTime(fromTime.Year, fromTime.Month, fromTime.Day);
                case UnitType.Month: return new DateTime(fromTime.Year, fromTime.Month, 1);
                case UnitType.Year: return new DateTime(fromTime.Year, 1, 1);
                default:
                    {
                        int year = fromTime.Year - fromTime.Year % intervalType.lUnitCount;
                        if (year < 1) year = 1;
                        return new DateTime(year, 1, 1);
                    }
            }
        }

        /// <summary>
        /// For days, a step from the 1st is one day shorter when unitCount &gt; 1, so 5-day steps
        /// from the 1st land on the 5th, 10th, 15th rather than the 6th, 11th. An unknown unit
        /// returns the day after toTime, past the interval's end. A step that throws, such as one
        /// beyond the DateTime range, returns dt unchanged.
        /// </summary>
        DateTime AddUnit(DateTime dt, UnitType unitType, int unitCount)
        {
            try
            {
                switch (unitType)
                {
                    case UnitType.Minute: return dt.AddMinutes(unitCount);
                    case UnitType.Hour: return dt.AddHours(unitCount);
                    case UnitType.Day: return dt.AddDays( (dt.Day == 1 && unitCount > 1)? unitCount-1 : unitCount);
                    case UnitType.Month: return dt.AddMonths(unitCount);
                    case UnitType.Year: return dt.AddYears(unitCount);
                    default: return toTime.AddDays(1);
                }
            }
            catch (Exception)
            {
                return dt;//cannot go further
            }
        }

        //Converts a timestamp to matching pixel value
        public int TimeToPixel(DateTime dt)
        {
            // The cast truncates toward zero: 1.5 days at 100 px/day from fromPx 20 gives 170.
            return  (int)(((dt - fromTime).TotalDays) * pxsPerDay + fromPx);
        }
        //Converts a pixel to matching timestamp
        public DateTime PixelToTime(int px)
        {
            return fromTime.AddDays((px - fromPx) / pxsPerDay);
        }
    }

    public struct Tag
    {
        public int pixel;
        public DateTime dt;
        public Tag(int px, DateTime dt)
        {
            pixel = px;
            this.dt = dt;
        }
    }

    /// <summary>
    /// A 5-pixel-wide, full-height handle starting 3 pixels left of an interval boundary, placed
    /// one z-order above the scale and sharing its template and property values.
    /// </summary>
    public class DragableBorder : VisComponent
    {
        HTimeScale timeScale;
        /// <summary>
        /// Index of the interval left of the handle; the boundary it moves is borderPixels[interval
        /// + 1].
        /// </summary>
        int interval;

        public DragableBorder(int xPos, HTimeScale timeScale, int interval)
        {   tpl = timeScale.tpl; 
            propertyValues = timeScale.propertyValues; 
            Anonymous = true;
            zOrder = (timeScale.ZOrder+1);//just on top
            this.timeScale = timeScale;
            this.interval = interval;
            top = timeScale.top;
            left = xPos-3;
            height = timeScale.height;
            width = 5;
            movable = true;
            AddToCanvas(timeScale.Canvas);
        }

        public override void MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            int pbw = PhyS(borderWeight);
            if (Moving == Move.No) return;
            Moving = Move.Moved;
            // Capturing the mouse keeps move events arriving while the pointer is outside the
            // handle.
            canvas.GuiInstance.Capture = true;
            if (!timeScale.pixelExpressions.expressions[interval+1].Init) return;  //No re-evaluation, because then borderPixels and the underlying property value would be lost
            // The boundary must stay at least 7 pixels inside its neighbours: with neighbours at
            // 100 and 200 relative to the scale's left, the mouse may place it only from 107 to
            // 193.
            if (timeScale.borderPixels[interval] + timeScale.left > LogicalX(e.X) - 7) return;
            if (timeScale.borderPixels[interval+2] + timeScale.left < LogicalX(e.X) + 7) return;
            
            Left = LogicalX(e.X)-3;
            // The new position is stored in borderPixels and in the matching BorderPixels property
            // entry; the intervals are then rebuilt and the scale area, widened by half a border,
            // is repainted.
            int interborderpixels = LogicalX(e.X) - timeScale.left;
            timeScale.borderPixels[interval+1] = interborderpixels;
            CmpProp[] pixelProps = timeScale.propertyValues[HTimeScale.BorderPixelsID].Value as CmpProp[];
            pixelProps[interval + 1].Value = interborderpixels;
            timeScale.CreateIntervals();
            timeScale.Canvas.GuiInstance.Invalidate(new System.Drawing.Rectangle(
                                                      RelativeX(timeScale.left)-pbw/2, RelativeY(timeScale.top-borderWeight/2),
                                                      PhyS(timeScale.width)+pbw+1, PhyS(timeScale.height)+pbw+1));
            updateMouseVariables(e);
            timeScale.ExecuteHandler("BordersChanging", true);
        }
        public override void MouseUp(Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // BordersChanged fires only if the mouse actually moved during this press.
            if (Moving == Move.Moved)
            {
                timeScale.ExecuteHandler("BordersChanged", true);
            }
            Moving = Move.No;
            canvas.GuiInstance.Capture = false;
        }
        public override void MouseEnter(Object sender, EventArgs e)
        {
            canvas.GuiInstance.Cursor = System.Windows.Forms.Cursors.VSplit;
        }
        public override void MouseLeave(Object sender, EventArgs e)
        {
            canvas.GuiInstance.Cursor = System.Windows.Forms.Cursors.Arrow;
            // Leaving the handle also ends any drag in progress.
            Moving = Move.No;
        }
    }

    /// <summary>
    /// A zero-size component placed below the others on an external container, used only to paint
    /// tick lines across that container's height.
    /// </summary>
    public class ExtTag : VisComponent
    {
        VisTool.ContainerComponent extTickCanvas;
        HTimeScale timeScale;

        public ExtTag(VisTool.ContainerComponent extTickCanvas, HTimeScale timeScale)
        {   tpl = extTickCanvas.tpl; 
            propertyValues = timeScale.propertyValues; 
            Anonymous = true;
            zOrder = -10;//below
            this.extTickCanvas = extTickCanvas;
            this.timeScale = timeScale;
            top = 0;
            left = 0;
            height = 0;
            width = 0;
            AddToCanvas(extTickCanvas);
        }

        public override void Paint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Rectangle clipRect = e.ClipRectangle;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;

            Pen lPen = new Pen(timeScale.extLargeTagColor);
            lPen.Width = PhyS(timeScale.extLargeTagWeight);
            lPen.DashStyle = timeScale.extLargeTagStyle;
            Pen sPen = new Pen(timeScale.extSmallTagColor);
            sPen.Width = PhyS(timeScale.extSmallTagWeight);
            sPen.DashStyle = timeScale.extSmallTagStyle;
            Tag tag;

            // Lines span the larger of the canvas height and its virtual height plus bottom
            // padding, so content reached by scrolling is covered too.
            int extTickCanvasHeight = PhyS(Math.Max(canvas.height, canvas.virtualHeight + canvas.paddingBottom));
            int xPos;
            //Large external tags first:
            if (timeScale.extLargeTagWeight > 0)
                foreach (Interval intrvl in timeScale.Intervals)
                {
                    // Stops before the last large tag, which is the interval's toTime edge added
                    // after the tag loop.
                    for (int i = 0; i < intrvl.largeTags.Count-1; i++)
                    {
                        tag = intrvl.largeTags[i];
                        xPos = RelativeX(tag.pixel);
                        // Only lines within one pen width of the clip rectangle are drawn.
                        if (xPos + lPen.Width >= clipRect.X && xPos - lPen.Width <= clipRect.Right) //Else leave this
                           e.Graphics.DrawLine(lPen, xPos, RelativeY(0), xPos, RelativeY(extTickCanvasHeight));
                    }
                }
            //Small external tags last:
            if (timeScale.extSmallTagWeight > 0)
                foreach (Interval intrvl in timeScale.Intervals)
                {
                    for (int i = 0; i < intrvl.smallTags.Count; i++)
                    {
                        tag = intrvl.smallTags[i];
                        xPos = RelativeX(tag.pixel);
                        if (xPos + sPen.Width >= clipRect.X && xPos - sPen.Width <= clipRect.Right) //Else leave this
                            e.Graphics.DrawLine(sPen, xPos, RelativeY(0), xPos, RelativeY(extTickCanvasHeight));
                    }
                }
            // Both pens are created for each paint and disposed here at its end.
            lPen.Dispose();
            sPen.Dispose();
        }
    }
               
}
