using System;
using System.Globalization;
using System.Text.RegularExpressions;

using StringUtilities;

namespace EnterpriseDT.Net.Ftp.Parsers
{
	/// <summary>
	/// Parses Unix "ls -l" style listings, e.g.
	/// "-rw-r--r--    1 1000     1000         4096 Dec 14 02:18 notes.txt" or
	/// "drwxr-xr-x    2 ftp      ftp          4096 Jan 01  2020 old". The group may be
	/// missing; a symbolic link's "-> target" is dropped from its name.
	/// </summary>
	public class UnixFileParser : FTPFileParser
	{
		private static readonly Regex EntryPattern = new Regex(@"^[-dlbcps][-rwxsStTlL]{9}");

		/// <summary>
		/// Unix listings give minutes only.
		/// </summary>
		public override bool TimeIncludesSeconds
		{
			get { return false; }
		}

		/// <summary>
		/// True if any line starts with a type and permission string.
		/// </summary>
		public override bool IsValidFormat(string[] listing)
		{
			foreach (string line in listing)
				if (line != null && EntryPattern.IsMatch(line))
					return true;
			return false;
		}

		/// <summary>
		/// Parses one line; returns null for a line that is no entry.
		/// </summary>
		public override FTPFile Parse(string raw)
		{
			if (!EntryPattern.IsMatch(raw))
				return null;
			string[] fields = StringSplitter.SplitNonEmpty(raw);
			// the month is the field before the day and the time (or year); the size precedes it
			int month = -1;
			for (int i = 3; i + 2 < fields.Length; i++)
			{
				if (IsMonth(fields[i]) && IsNumber(fields[i - 1]) && IsNumber(fields[i + 1]))
				{
					month = i;
					break;
				}
			}
			if (month < 0)
				return null;
			long size = long.Parse(fields[month - 1], CultureInfo.InvariantCulture);
			DateTime modified = ParseDate(fields[month], fields[month + 1], fields[month + 2]);
			string name = TextAfterFields(raw, month + 3);
			char type = raw[0];
			if (type == 'l')
			{
				int arrow = name.IndexOf(" -> ");
				if (arrow >= 0)
					name = name.Substring(0, arrow);
			}
			return new FTPFile(name, size, type == 'd', modified);
		}

		/// <summary>
		/// The rest of the line after the first fieldCount whitespace-separated fields and the
		/// one separator that follows them, so that names keep their spaces.
		/// </summary>
		private static string TextAfterFields(string raw, int fieldCount)
		{
			int pos = 0;
			for (int i = 0; i < fieldCount; i++)
			{
				while (pos < raw.Length && char.IsWhiteSpace(raw[pos]))
					pos++;
				while (pos < raw.Length && !char.IsWhiteSpace(raw[pos]))
					pos++;
			}
			if (pos < raw.Length)
				pos++;
			return raw.Substring(pos);
		}

		private bool IsMonth(string field)
		{
			return MonthNumber(field) > 0;
		}

		private int MonthNumber(string field)
		{
			string[] names = ParsingCulture.DateTimeFormat.AbbreviatedMonthNames;
			for (int i = 0; i < 12; i++)
				if (string.Compare(names[i], field, true, ParsingCulture) == 0)
					return i + 1;
			return -1;
		}

		private static bool IsNumber(string field)
		{
			foreach (char c in field)
				if (!char.IsDigit(c))
					return false;
			return field.Length > 0;
		}

		/// <summary>
		/// "Dec 14 02:18" is in the last year: this year's date, or last year's if that is
		/// more than a day ahead; "Jan 01 2020" gives the year and midnight.
		/// </summary>
		private DateTime ParseDate(string monthField, string dayField, string timeOrYear)
		{
			int month = MonthNumber(monthField);
			int day = int.Parse(dayField, CultureInfo.InvariantCulture);
			int colon = timeOrYear.IndexOf(':');
			if (colon < 0)
				return new DateTime(int.Parse(timeOrYear, CultureInfo.InvariantCulture), month, day);
			int hour = int.Parse(timeOrYear.Substring(0, colon), CultureInfo.InvariantCulture);
			int minute = int.Parse(timeOrYear.Substring(colon + 1), CultureInfo.InvariantCulture);
			DateTime now = DateTime.Now;
			int year = day <= DateTime.DaysInMonth(now.Year, month) ? now.Year : now.Year - 1;
			DateTime date = new DateTime(year, month, day, hour, minute, 0);
			if (date > now.AddDays(1))
				date = date.AddYears(-1);
			return date;
		}
	}
}
