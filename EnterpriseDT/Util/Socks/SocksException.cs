using System;
using System.IO;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Thrown when a SOCKS proxy refuses a request or answers in a way that can't be read.
	/// </summary>
	[Serializable]
	public class SocksException : IOException
	{
		public SocksException(string message) : base(message)
		{
		}

		public SocksException(string format, params object[] args) : base(string.Format(format, args))
		{
		}

		public SocksException(Exception innerException, string format, params object[] args)
			: base(string.Format(format, args), innerException)
		{
		}
	}
}
