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
			// ci walks the parsed components and ni the name. On a mismatch the last '*' takes one
			// more character and matching resumes after it, so "*.TXT" accepts "A.TXT.TXT" and
			// "*A?" accepts "AAB".
			int ci = 0;
			int ni = 0;
			int starCi = -1;
			int starNi = 0;
			while (ci < _components.Length || ni < name.Length)
			{
				if (ci < _components.Length && _components[ci].Equals(WILDCARD_S))
				{
					starCi = ci++;
					starNi = ni;
				}
				else if (ci < _components.Length && _components[ci].Equals(WILDCARD_Q_S) && ni < name.Length)
				{
					ci++;
					ni++;
				}
				else if (ci < _components.Length && !_components[ci].Equals(WILDCARD_Q_S)
					&& name.Substring(ni).StartsWith(_components[ci], System.StringComparison.Ordinal))
				{
					ni += _components[ci].Length;
					ci++;
				}
				else if (starCi >= 0 && starNi < name.Length)
				{
					ci = starCi + 1;
					ni = ++starNi;
				}
				else
					return false; // no match
			}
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
