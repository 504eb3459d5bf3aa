/*
 * Lists time units from Minute to Year, followed by None, numbered from zero.
 */
namespace TimeScale {
	public enum UnitType : int {Minute = 0, Hour, Day, Month, Year, None};
}
