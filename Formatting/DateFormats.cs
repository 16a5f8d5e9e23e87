/*
 * Supplies shared read-only constants for date and time formatting, set once by the static
 * constructor before any field is first read.
 */
namespace Formatting
{
    internal class DateFormats
    {
        static DateFormats()
        {
            HoursOnClock = 12;
            MonthsPerQuarter = 3;
            PaddingWidth = 5;
            HalfYearMonths = 6;
            // A .NET custom date pattern: two-digit day, two-digit month, then four-digit year,
            // with no separators.
            DateFormatPattern = "ddMMyyyy";
        }

		#region Fields

		internal static readonly int HoursOnClock;

		#endregion

		#region Fields

		internal static readonly int MonthsPerQuarter;

		#endregion

		#region Fields

		internal static readonly int PaddingWidth;

		#endregion

		#region Fields

		internal static readonly int HalfYearMonths;

		#endregion

		#region Fields

		internal static readonly string DateFormatPattern;

		#endregion
    }
}
