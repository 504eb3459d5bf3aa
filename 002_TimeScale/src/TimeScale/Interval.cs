using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TimeScale
{
	/// <summary>
	/// There is a defined IntervalType for each possible interval. Each IntervalType defines the tag intervals with their labels and the stretch for
	/// which it is appropriate.
	/// </summary>
	public struct IntervalType
	{
		/// <summary>
		/// Minimum number of pixels per day for which this interval type is used.
		/// </summary>
		public double minPxPerDay;
		/// <summary>
		/// Unit type of small tags.
		/// </summary>
		public UnitType sUnit;
		/// <summary>
		/// Number of small tag units per tag interval. Each tag interval contains sUnitRepeat sUnits.
		/// </summary>
		public int sUnitCount;
		/// <summary>
		/// Number of small tags per tag interval. Each tag interval contains sUnitRepeat sUnits. Can be 0 if the large tag interval units
		/// is the same unit and count.
		/// </summary>
		public int sUnitRepeat;
		/// <summary>
		/// Unit type of large tags.
		/// </summary>
		public UnitType lUnit;
		/// <summary>
		/// Number of large tag units per tag interval. Each tag interval contains lUnitRepeat lUnits.
		/// </summary>
		public int lUnitCount;
		/// <summary>
		/// Number of large tags per tag interval. Each tag interval contains lUnitRepeat lUnits. Should be > 0.
		/// When == 0, the top tags will be used, and the top tag interval will be used for the large tags.
		/// </summary>
		public int lUnitRepeat;
		/// <summary>
		/// Unit type of top tags. A top tag is a large area that gets the same color.
		/// </summary>
		public UnitType tUnit;
		/// <summary>
		/// Format string for the large tag labels.
		/// </summary>
		public string LargeTagLabel;
		/// <summary>
		/// Format string for the labels of the top areas.
		/// </summary>
		public string TopLabel;
		/// <summary>
		/// Initialize an IntervalType.
		/// </summary>
		/// <param name="minPxPerDay">Minimum number of pixels per day for which this interval type is used.</param>
		/// <param name="sUnit">Unit type of small tags.</param>
		/// <param name="sUnitCount">Number of small tag units per tag interval. Each tag interval contains sUnitRepeat sUnits.</param>
		/// <param name="sUnitRepeat">Number of small tags per tag interval. Each tag interval contains sUnitRepeat sUnits. Can be 0 if the large tag 
		/// interval units is the same unit and count.</param>
		/// <param name="lUnit">Unit type of large tags.</param>
		/// <param name="lUnitCount">Number of large tag units per tag interval. Each tag interval contains lUnitRepeat lUnits.</param>
		/// <param name="lUnitRepeat">Number of large tags per tag interval. Each tag interval contains lUnitRepeat lUnits. Should be > 0.
		/// When == 0, the top tags will be used, and the top tag interval will be used for the large tags.</param>
		/// <param name="tUnit">Unit type of top tags. A top tag is a large area that gets the same color.</param>
		/// <param name="LargeTagLabel">Format string for the large tag labels.</param>
		/// <param name="TopLabel">Format string for the labels of the top areas.</param>
		public IntervalType(double minPxPerDay, UnitType sUnit, int sUnitCount, int sUnitRepeat, UnitType lUnit, int lUnitCount, int lUnitRepeat, UnitType tUnit, string LargeTagLabel, string TopLabel)
		{
			this.minPxPerDay = minPxPerDay;
			this.sUnit = sUnit;
			this.sUnitCount = sUnitCount;
			this.sUnitRepeat = sUnitRepeat;
			this.lUnit = lUnit;
			this.lUnitCount = lUnitCount;
			this.lUnitRepeat = lUnitRepeat;
			this.tUnit = tUnit;
			this.LargeTagLabel = LargeTagLabel;
			this.TopLabel = TopLabel;
		}
	}

	/// <summary>
	/// A Ganttchart interval. An interval has a start and end date. Each interval has its own scale of units: minutes, days or years, etc.
	/// </summary>
	public class Interval
	{
		/// <summary>
		/// All defined interval types.
		/// </summary>
		public static IntervalType[] intervalTypes = new IntervalType[] 
		{
			new IntervalType(1008, UnitType.Minute,	15,	4,	UnitType.Hour,	1,	24,	UnitType.Day,	"HH:mm",	"d.MMM yyyy"),
			new IntervalType(168,	UnitType.Hour,		1,	6,	UnitType.Hour,	6,	4,	UnitType.Day,	"HH:mm",	"d.MMM yyyy"),
			new IntervalType(28,		UnitType.Hour,		6,	4,	UnitType.Day,	1,	0,	UnitType.Month,	"d ",		"MMM yyyy"),
			new IntervalType(HTimeScale.dayLabelWidth / 1f,		UnitType.Hour,		12,	2,	UnitType.Day,	1,	0,	UnitType.Month,	"d ",		"MMM yyyy"),
			new IntervalType(Math.Max(HTimeScale.dayLabelWidth / 5f, 7f),	UnitType.Day,		1,	5,	UnitType.Day,	5,	0,	UnitType.Month,	"d ",		"MMM yyyy"),
			new IntervalType(HTimeScale.dayLabelWidth / 10f,		UnitType.Day,		5,	2,	UnitType.Day,	10,	0,	UnitType.Month,	"d ",		"MMM yyyy"),
			new IntervalType(HTimeScale.monthLabelWidth / 30f,	UnitType.Day,		10,	3,	UnitType.Month,	1,	12,	UnitType.Year,	"MMM",	"yyyy"),
			new IntervalType(HTimeScale.monthLabelWidth / 90f,	UnitType.Month,		1,	3,	UnitType.Month,	3,	4,	UnitType.Year,	"MMM",	"yyyy"),
			new IntervalType(0.07777777777777778,	UnitType.Month,		3,	4,	UnitType.Year,	1,	1000,	UnitType.None,	"yyyy",	null),
			new IntervalType(0.019178082191780823,	UnitType.Year,		1,	5,	UnitType.Year,	5,	1000,	UnitType.None,	"yyyy",	null),
			new IntervalType(HTimeScale.yearLabelWidth / 3650f,	UnitType.Year,		5,	2,	UnitType.Year,	10,	1000,	UnitType.None,	"yyyy",	null),
			new IntervalType(0.0019178082191780822,	UnitType.Year,		10,	5,	UnitType.Year,	50,	1000,	UnitType.None,	"yyyy",	null),
			new IntervalType(0.0009589041095890411,	UnitType.Year,		20,	5,	UnitType.Year,	100,	1000,	UnitType.None,	"yyyy",	null),
			new IntervalType(0.0003835616438356164,	UnitType.Year,		50,	4,	UnitType.Year,	200,	1000,	UnitType.None,	"yyyy",	null),
			new IntervalType(0.0001917808219178082,	UnitType.Year,		100,	5,	UnitType.Year,	500,	1000,	UnitType.None,	"yyyy",	null)
		};
		/// <summary>
		/// List of top tags. Will include border tags and the toTime tag.
		/// </summary>
		public List<Tag> topTags = new List<Tag>(10);
		/// <summary>
		/// List of large tags. Will include border tags and the toTime tag.
		/// </summary>
		public List<Tag> largeTags = new List<Tag>(20);
		/// <summary>
		/// List of small tags.
		/// </summary>
		public List<Tag> smallTags = new List<Tag>(50);

		/// <summary>
		/// Minimum number of pixels between tags. Will always be at least 7 pixels. Otherwise large tags would not fit nicely.
		/// </summary>
		public const float minPxPerTag = 7; //Should never be smaller than 7, otherwise large tags will not fit if they are rotated 90 degrees
		/// <summary>
		/// Starting date and time of this interval.
		/// </summary>
		public DateTime fromTime;
		/// <summary>
		/// End date and time of this interval.
		/// </summary>
		public DateTime toTime;
		/// <summary>
		/// Pixel offset of starttime.
		/// </summary>
		public int fromPx;
		/// <summary>
		/// Pixel offset of endtime.
		/// </summary>
		public int toPx;
		/// <summary>
		/// Number of pixels per day.
		/// </summary>
		private double pxsPerDay;
		/// <summary>
		/// Information about the selected type of this interval. Determines the tags.
		/// </summary>
		public IntervalType intervalType;
		/// <summary>
		/// Drag bar for this interval.
		/// </summary>
		public DragableBorder dragableBorder;
		/// <summary>
		/// Initialize an interval.
		/// </summary>
		/// <param name="fromTime">Starting date and time of this interval.</param>
		/// <param name="fromPx">Pixel offset of fromTime.</param>
		/// <param name="toTime">End date and time of this interval.</param>
		/// <param name="toPx">Pixel offset of toTime.</param>
		public Interval(DateTime fromTime, int fromPx, DateTime toTime, int toPx)
		{
			this.fromTime = fromTime;
			this.toTime = toTime;
			this.fromPx = fromPx;
			this.toPx = toPx;
			// Pixels per day drives the choice of interval type. When fromTime equals toTime the
			// divisor is zero, and the result is infinity, NaN or a negative value depending on
			// the pixel span.
			pxsPerDay = (toPx - fromPx) / (toTime - fromTime).TotalDays;
			DateTime endSmallTag, nextLarge, endLarge;
			//Find the first interval description with pixel per day span which contains this interval. intervalTypes is sorted by 
			//minPxPerDay in a descending order, first element has the largest span and last one has the smallest
			for (int i = 0; i < intervalTypes.Length; i++)
			{
				// If no entry qualifies, for example when pxsPerDay is NaN or below every minimum,
				// the last and coarsest entry is left in place.
				intervalType = intervalTypes[i];
				// The table is sorted by descending minPxPerDay, so the first match is the finest
				// scale that still fits. For example, 30 px/day passes 1008 and 168 and stops at
				// 28, giving 6-hour small tags and daily large tags.
				if (intervalType.minPxPerDay <= pxsPerDay)
					break;
			}
			//Create and add the topTags array.
			DateTime topStart = this.topStart();
			// The border tags at fromPx and toPx are added directly rather than computed, so the
			// first and last entries match the interval edges exactly despite rounding.
			topTags.Add(new Tag(fromPx, fromTime));
			largeTags.Add(new Tag(fromPx, fromTime));
			DateTime nextTop;
			// Walks top units from the one containing fromTime. It advances because AddUnit
			// returns a later date; after an overflow AddUnit returns DateTime.MaxValue, which ends
			// this loop.
			for (DateTime endTopTag = topStart; endTopTag < toTime; endTopTag = nextTop)
			{
				//Add topTags to topTags only if is within the given interval. The first topTag from fromTime to the end of this top interval is
				//not necessarily an entire topTag. Only create topTags within the topTag for the specified fromTime.
				if (endTopTag > fromTime)
					topTags.Add(new Tag(TimeToPixel(endTopTag), endTopTag));
				//Create largeTags within this topTag only:
				nextTop = AddUnit(endTopTag, intervalType.tUnit, 1);
				// Large intervals restart at each top boundary, so large tags stay aligned to the
				// start of each month or year.
				nextLarge = endTopTag;
				//If lUnitRepeat==0, then the number of large intervals per top interval should be calculated
				int largePerTop = intervalType.lUnitRepeat;
				// A repeat of 0 means the count is taken from the month length. For example, a
				// 31-day month with lUnitCount 5 gives 6, and the loop runs x = 0..6, covering the
				// remainder of the month.
				if (largePerTop <= 0)
					largePerTop = DateTime.DaysInMonth(endTopTag.Year, endTopTag.Month) / intervalType.lUnitCount;
				//Loop through the large intervals until the top interval ends or until toTime is reached.
				for (int x = 0; x <= largePerTop; x++)
				{
					//It is not necessary to include the first large tag, since it is the same as fromTime (or to the left of)
					//Tag beginning of large interval
					if (nextLarge > fromTime && nextLarge < toTime && nextLarge < nextTop)
						largeTags.Add(new Tag(TimeToPixel(nextLarge), nextLarge));
					//Calculate beginning of next large interval...
					endLarge = AddUnit(nextLarge, intervalType.lUnit, intervalType.lUnitCount);
					//Calculate the first small tag
					endSmallTag = AddUnit(nextLarge, intervalType.sUnit, intervalType.sUnitCount);
					//Create the small tags for this large interval
					for (int j = 1; j < intervalType.sUnitRepeat; j++)
					{
						//Add only small tags which are within the interval of this large tag and not at the same position as the large tag
						if (endSmallTag > fromTime && endSmallTag < toTime && endSmallTag < endLarge && endSmallTag < nextTop)
							smallTags.Add(new Tag(TimeToPixel(endSmallTag), endSmallTag));
						// The loop starts at j = 1 because the tag at j = 0 would coincide with
						// the large tag.
						endSmallTag = AddUnit(endSmallTag, intervalType.sUnit, intervalType.sUnitCount);
					}
					// The loop also stops at nextTop through the checks above, so extra iterations
					// add no tags past the top boundary.
					nextLarge = endLarge;
					//Did we reach toTime then quit this top tag
					if (nextLarge >= toTime)
						break; //Exit for, which loops the large tags
				}
			}
			// The closing tags at toPx must stay last. ExtTag skips the final large tag when
			// drawing gridlines, so a line is not drawn twice on a border shared with the next
			// interval.
			topTags.Add(new Tag(toPx, toTime));
			largeTags.Add(new Tag(toPx, toTime));
		}
		/// <summary>
		/// Returns the start of the top tag which contains fromTime.
		/// </summary>
		/// <returns>Start of the top tag which contains fromTime.</returns>
		private DateTime topStart()
		{
			// The returned value is at or before fromTime, so the outer loop's first boundary may
			// fall left of the interval. Boundaries left of the interval are filtered out by the
			// fromTime checks.
			switch (intervalType.tUnit)
			{
				case UnitType.Day:
					return new DateTime(fromTime.Year, fromTime.Month, fromTime.Day);
				case UnitType.Month:
					return new DateTime(fromTime.Year, fromTime.Month, 1);
				case UnitType.Year:
					return new DateTime(fromTime.Year, 1, 1);
				default:
					// With no top unit, the start is rounded down to a multiple of lUnitCount. For
					// example, 1987 with a count of 50 gives 1950. The year is clamped to 1
					// because DateTime rejects year 0.
					int year = fromTime.Year - (fromTime.Year % intervalType.lUnitCount);
					if (year < 1)
						year = 1;
					return new DateTime(year, 1, 1);
			}
		}
		/// <summary>
		/// Add a number of unit types to a given DateTime.
		/// </summary>
		/// <param name="dt">DateTime to which will be added.</param>
		/// <param name="unitType">Type of unit to add.</param>
		/// <param name="unitCount">Number of units to add.</param>
		/// <returns>New DateTime with the added units.</returns>
		private DateTime AddUnit(DateTime dt, UnitType unitType, int unitCount)
		{
			try
			{
				switch (unitType)
				{
					case UnitType.Minute:
						// unitCount is the number of units to add. Minutes, hours, months and
						// years are added plainly.
						return dt.AddMinutes(unitCount);
					case UnitType.Hour:
						return dt.AddHours(unitCount);
					case UnitType.Day:
						//From the first day of a month add one day less, so the tags fall on whole multiples of unitCount:
						return dt.AddDays((dt.Day == 1 && unitCount > 1) ? unitCount - 1 : unitCount);
					case UnitType.Month:
						return dt.AddMonths(unitCount);
					case UnitType.Year:
						return dt.AddYears(unitCount);
					default:
						// UnitType.None yields a point past toTime, so any loop using it ends
						// after one step.
						return toTime.AddDays(1); //This interval type never has more intervals
				}
			}
			catch (Exception)
			{
				// If the result passes DateTime.MaxValue, MaxValue is returned, so the callers'
				// loops reach toTime and end.
				return DateTime.MaxValue;
			}
		}

		/// <summary>
		/// Returns the pixel offset for a given DateTime.
		/// </summary>
		/// <param name="dt">Date/Time to return pixel for.</param>
		/// <returns>Pixel offset.</returns>
		public int TimeToPixel(DateTime dt)
		{
			// The result is truncated toward zero, not rounded. PixelToTime does not exactly
			// invert it.
			return (int)((dt - fromTime).TotalDays * pxsPerDay + fromPx);
		}
		/// <summary>
		/// Returns the DateTime for a given pixel offset.
		/// </summary>
		/// <param name="px">Pixel offset to return DateTime for.</param>
		/// <returns>DateTime.</returns>
		public DateTime PixelToTime(int px)
		{
			// With (px - fromPx) an int and pxsPerDay a double, this uses floating division, so a
			// fractional day offset is kept.
			return fromTime.AddDays((px - fromPx) / pxsPerDay);
		}
	}
}
