namespace DateFormatting
{
	internal class KeyConstants
	{
		internal static readonly int MonthCount = 12;
		internal static readonly int ShortDayLength = 3;
		internal static readonly int ShortMonthLength = 5;
		internal static readonly int ShortYearLength = 6;

		/// <summary>
		/// Date format (day, month, four-digit year)
		/// </summary>
		internal static readonly string ShortDateFormat = "ddMMyyyy";
	}
}
