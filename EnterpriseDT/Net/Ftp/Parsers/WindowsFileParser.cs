using System;
using System.Globalization;
using System.Text.RegularExpressions;

using StringUtilities;

namespace EnterpriseDT.Net.Ftp.Parsers
{
	/// <summary>
	/// Parses Windows (IIS "MS-DOS" style) listings, e.g.
	/// "12-14-26  02:18AM       &lt;DIR&gt;          reports" or
	/// "12-14-26  02:18PM                  123 notes.txt".
	/// </summary>
	public class WindowsFileParser : FTPFileParser
	{
		private static readonly Regex EntryPattern = new Regex(@"^\d{2}-\d{2}-(\d{2}|\d{4})\s+\d{1,2}:\d{2}(AM|PM)?\s+(<DIR>|\d+)\s+", RegexOptions.IgnoreCase);

		private static readonly string[] DateFormats = { "MM-dd-yy hh:mmtt", "MM-dd-yyyy hh:mmtt", "MM-dd-yy HH:mm", "MM-dd-yyyy HH:mm" };

		/// <summary>
		/// Windows listings give minutes only.
		/// </summary>
		public override bool TimeIncludesSeconds
		{
			get { return false; }
		}

		/// <summary>
		/// True if any line starts with a date, a time and a size or &lt;DIR&gt;.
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
			Match match = EntryPattern.Match(raw);
			if (!match.Success)
				return null;
			string[] fields = StringSplitter.SplitNonEmpty(match.Value);
			DateTime modified = DateTime.ParseExact(fields[0] + " " + fields[1], DateFormats,
				CultureInfo.InvariantCulture, DateTimeStyles.None);
			bool isDir = string.Compare(fields[2], "<DIR>", true) == 0;
			long size = isDir ? 0 : long.Parse(fields[2], CultureInfo.InvariantCulture);
			string name = raw.Substring(match.Length);
			return new FTPFile(name, size, isDir, modified);
		}
	}
}
