namespace EnterpriseDT.Util
{
	using System;
	using System.Text;

	/// <summary>
	/// Command-line option parser in the manner of POSIX getopt. The option string
	/// lists the option letters; a letter followed by ':' takes an argument, given
	/// either attached ("-fname") or as the next argument ("-f name"). Parsing stops
	/// at the first argument that is not an option, or after "--".
	/// </summary>
	public class GetOpt
	{
		private string prog;
		private string[] args;
		private string optstring;
		private int optind;
		private int charIndex = 1;
		private string optArg;
		private StringBuilder errors = new StringBuilder();

		/// <param name="prog">program name used in error messages</param>
		/// <param name="args">the arguments</param>
		/// <param name="firstIndex">index of the first argument to parse</param>
		/// <param name="optstring">the option letters</param>
		public GetOpt(string prog, string[] args, int firstIndex, string optstring)
		{
			this.prog = prog;
			this.args = args;
			this.optind = firstIndex;
			this.optstring = optstring;
		}

		/// <summary>Argument of the last option returned, or null</summary>
		public string OptArg
		{
			get { return optArg; }
		}

		/// <summary>Messages for every unknown option or missing argument met so far</summary>
		public string ErrorMessages
		{
			get { return errors.ToString(); }
		}

		/// <summary>
		/// The next option letter, '?' for an unknown option or a missing argument,
		/// or -1 when there are no more options.
		/// </summary>
		public int Getopt()
		{
			optArg = null;
			if (optind >= args.Length)
				return -1;
			string arg = args[optind];
			if (charIndex == 1)
			{
				if (arg == "--")
				{
					optind++;
					return -1;
				}
				if (arg.Length < 2 || arg[0] != '-')
					return -1;
			}
			char c = arg[charIndex++];
			bool lastInArg = charIndex >= arg.Length;
			int pos = optstring.IndexOf(c);
			if (c == ':' || pos < 0)
			{
				errors.Append(prog + ": illegal option -- " + c + Environment.NewLine);
				NextArgIf(lastInArg);
				return '?';
			}
			if (pos + 1 < optstring.Length && optstring[pos + 1] == ':')
			{
				if (!lastInArg)
					optArg = arg.Substring(charIndex);
				else if (optind + 1 < args.Length)
					optArg = args[++optind];
				else
				{
					errors.Append(prog + ": option requires an argument -- " + c + Environment.NewLine);
					NextArgIf(true);
					return '?';
				}
				NextArgIf(true);
				return c;
			}
			NextArgIf(lastInArg);
			return c;
		}

		private void NextArgIf(bool next)
		{
			if (next)
			{
				optind++;
				charIndex = 1;
			}
		}
	}
}
