using System.Collections;
using System.Text;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A file filter to return matching files based on a wildcard pattern
	/// '*' matches zero or more characters
	/// '?' matches a single character
	/// All other characters must match.
	/// </summary>
	public class WildcardFilter
	{
		private static char WILDCARD = '*';
		private static string WILDCARD_S = new string(WILDCARD, 1);
		private static char WILDCARD_Q = '?';
		private static string WILDCARD_Q_S = new string(WILDCARD_Q, 1);

		/// <summary>
		/// Characters representing wildcards
		/// </summary>
		public static char[] WILDCARDS = new char[] { WILDCARD, WILDCARD_Q };

		private string _wildcard;
		private string[] _components;

		/// <summary>
		/// The wildcard string
		/// </summary>
		public string Wildcard => _wildcard;

	    private bool _ignoreCase= true;
	    private bool _acceptDirs = true;

		/// <summary>
		/// Whether case insensitive, default = true
		/// </summary>
		public bool IgnoreCase
		{
			get { return _ignoreCase; }
			set
			{
				_ignoreCase = value;
				// Components are re-parsed so their case follows the new setting; this is skipped
				// while no wildcard is set yet.
				if (_wildcard != null)
					_components = ParseWildcard(_wildcard);
			}
		}

		private WildcardFilter() : this(WILDCARD_S)
		{
		}

		/// <summary>
		/// Construct a file filter with a given wildcard
		/// </summary>
		public WildcardFilter(string wildcard)
		{
			Init(wildcard);
		}

		private void Init(string wildcard)
		{
			_wildcard = wildcard;
			_components = ParseWildcard(wildcard);
		}

		/// <summary>
		/// Filter file objects using the wildcard
		/// </summary>
		public bool Accept(FTPFile file)
		{
			// While _acceptDirs is true, which is its only value here, directories pass without
			// their names being checked.
			if (file.Dir && _acceptDirs)
				return true;
			else
				return Accept(file.Name);
		}

		/// <summary>
		/// Filter filenames using the wildcard
		/// </summary>
		public bool Accept(string name)
		{
			if (_wildcard == null) return false;
			// convert to upper case if case insensitive
			if (_ignoreCase)
			{
				// Literal components were upper-cased during parsing when IgnoreCase is set, so
				// the name must be upper-cased too or literals would never match.
				name = name.ToUpper();
			}
			// ci walks the parsed components and ni the name; after a '*', ignoreToNext lets the
			// next literal be found further along and lets leftover name characters pass at the
			// end.
			int ci = 0;
			int ni = 0;
			bool ignoreToNext = false;
			while (ci < _components.Length && ni < name.Length)
			{
				if (_components[ci].Equals(WILDCARD_S))
				{
					// ignoring characters
					ignoreToNext = true;
				}
				else if (_components[ci].Equals(WILDCARD_Q_S))
				{
					// ignoring single character
					ni++;
					// '?' consumes exactly one character and cancels any preceding '*'.
					ignoreToNext = false;
				}
				else
				{
					// find matching string
					if (!ignoreToNext)
					{
						if (!name.Substring(ni).StartsWith(_components[ci]))
							return false;
					}
					else
					{
						// After a '*' the first later occurrence of the literal is taken, e.g.
						// "*.TXT" against "A.TXT" finds it at 1, and ni then moves to 5.
						if ((ni = name.IndexOf(_components[ci], ni)) < 0)
						{
							return false; // no match
						}
					}
					ni += _components[ci].Length;
					ignoreToNext = false;
				}
				ci++;
			}
			// check remainder of components is single trailing *
			if (ci < _components.Length)
			{
				// The name is used up but components remain; only one trailing '*' can still
				// match, e.g. "A*" against "A".
				if (ci + 1 != _components.Length)
					return false;
				if (!_components[ci].Equals(WILDCARD_S))
					return false;
			}
			// comparisons are now exhausted
			// check remainder of name
			if ((ni < name.Length) && (!ignoreToNext))
				return false;

			return true;
		}

		/// <summary>
		///  Separate discrete components of the wildcard string into an array of *, ? and other strings
		/// </summary>
		private string[] ParseWildcard(string wildcard)
		{
			// Example: "*.tx?" becomes "*", ".TX", "?" when IgnoreCase is true.
			ArrayList list = new ArrayList();
			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < wildcard.Length; ++i)
			{
				char c = wildcard[i];
				if (c == WILDCARD || c == WILDCARD_Q)
				{
					// add accumulated token
					if (sb.Length > 0)
					{
						string token = sb.ToString();
						if (_ignoreCase)
							token = token.ToUpper();
						list.Add(token);
						sb = new StringBuilder();
					}
					// add wildcard character
					list.Add(new string(c, 1));
				}
				else
					sb.Append(c);
			}
			if (sb.Length > 0)
			{
				string token = sb.ToString();
				if (_ignoreCase)
					token = token.ToUpper();
				list.Add(token);
			}
			return (list.ToArray(typeof(string)) as string[]);
		}

		/// <summary>
		/// Echo the wildcard as readable text
		/// </summary>
		public override string ToString()
		{
			return "WildcardFilter(" + _wildcard + ")";
		}
	}
}
