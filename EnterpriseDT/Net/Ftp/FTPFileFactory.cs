using System;
using System.Collections;
using System.Globalization;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp.Parsers;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Turns the lines of a LIST reply into <see cref="FTPFile"/> objects with an
	/// <see cref="FTPFileParser"/>: the one for the server's system type (from SYST), or
	/// the one set. If the listing is not in the parser's format but is in the other
	/// known format, that parser is used instead.
	/// </summary>
	public class FTPFileFactory
	{
		private Logger log = Logger.GetLogger("FTPFileFactory");

		private FTPFileParser parser;
		private bool parserSetByUser = false;
		private CultureInfo parsingCulture = CultureInfo.InvariantCulture;

		/// <summary>
		/// A factory for the system type the server reported to SYST; Windows servers get
		/// the Windows parser and all others the Unix one.
		/// </summary>
		public FTPFileFactory(string system)
		{
			if (system != null && system.ToUpper().StartsWith("WINDOWS"))
				parser = new WindowsFileParser();
			else
				parser = new UnixFileParser();
			log.Debug("Using " + parser.GetType().Name + " for system '" + system + "'");
		}

		/// <summary>
		/// A factory that always uses the given parser.
		/// </summary>
		public FTPFileFactory(FTPFileParser parser)
		{
			this.parser = parser;
			this.parserSetByUser = true;
		}

		/// <summary>
		/// The parser in use.
		/// </summary>
		public FTPFileParser FileParser
		{
			get { return parser; }
			set
			{
				parser = value;
				parserSetByUser = true;
			}
		}

		/// <summary>
		/// The culture month names and dates are read in.
		/// </summary>
		public CultureInfo ParsingCulture
		{
			get { return parsingCulture; }
			set { parsingCulture = value; }
		}

		/// <summary>
		/// Whether the parser's times include seconds.
		/// </summary>
		public bool TimeIncludesSeconds
		{
			get { return parser.TimeIncludesSeconds; }
		}

		/// <summary>
		/// Parses the lines of a listing; lines that are no entries (such as "total 8") are
		/// skipped.
		/// </summary>
		public FTPFile[] Parse(string[] lines)
		{
			if (!parserSetByUser && !parser.IsValidFormat(lines))
			{
				FTPFileParser other = parser is UnixFileParser ? (FTPFileParser)new WindowsFileParser() : new UnixFileParser();
				if (other.IsValidFormat(lines))
				{
					log.Debug("Listing is not in " + parser.GetType().Name + "'s format - using " + other.GetType().Name);
					parser = other;
				}
			}
			parser.ParsingCulture = parsingCulture;
			ArrayList files = new ArrayList(lines.Length);
			foreach (string line in lines)
			{
				if (line == null || line.Trim().Length == 0)
					continue;
				FTPFile file = parser.Parse(line);
				if (file != null)
					files.Add(file);
			}
			return (FTPFile[])files.ToArray(typeof(FTPFile));
		}
	}
}
