namespace EnterpriseDT.Util.Debug
{
	using System;
	using System.Collections.Specialized;

	/// <summary>
	/// A simple implementation of <see cref="ILogTag"/>.
	/// </summary>
	/// <remarks>
	/// <p>
	/// The returned name is the passed prefix postfixed by a unique identifier
	/// based on the number of times a LogTag was created with the given prefix. If
	/// a single LogTag is requested for one prefix the returned name would be
	/// "prefix.1". If two Logtags are requested the names would be "prefix.1" and
	/// "prefix.2" etc.
	/// </p>
	/// </remarks>
	public class LogTag : ILogTag
	{
		private static object syncRoot = new object();
		private static ListDictionary prefixProvider = new ListDictionary();

		private int id;
		private string prefix;

		/// <summary>
		/// Construct a new LogTag instance given the supplied prefix.
		/// </summary>
		/// <param name="prefix">The tag prefix.</param>
		public LogTag(string prefix)
		{
			// ListDictionary is not thread-safe, and two tags made at once with the same prefix
			// must not get the same id.
			lock (syncRoot)
			{
				// Counts run per prefix and are never reset or removed: the third tag made with
				// "ftp" is "ftp.3".
				if (prefixProvider.Contains(prefix)) 
				{ 
					id = (int)prefixProvider[prefix];
					id++;
				} 
				else 
				{
					id = 1;
				}
					
				prefixProvider[prefix] = id;
			}
			this.prefix = prefix;
		}

		/// <summary>
		/// Get the LogTag identifier.
		/// </summary>
		public int Id 
		{
			get { return id; }
		}

		/// <summary>
		/// Get the full name of this LogTag, consisting of the prefix and the LogTag
		/// identifier separated by a period "."
		/// </summary>
		public virtual string Name
		{
			get { return prefix + "." + id; }
		}

		/// <summary>
		/// Return a String representation of log tag.
		/// </summary>
		public string GetLogTag()
		{
			return Name;
		}
	}
}
