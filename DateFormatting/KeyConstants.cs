namespace DateFormatting
{
	internal class KeyConstants
	{
		internal static readonly int FlagTotalBits = 12;
		internal static readonly int FlagBitCount = 3;
		internal static readonly int CheckDigitCount = 5;
		internal static readonly int MinNameLength = 6;

		/// <summary>
		/// Date format (day, month, four-digit year)
		/// </summary>
		internal static readonly string ExpiryDateFormat = "ddMMyyyy";
	}
}
