using System;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// Thrown when a secure socket cannot do what it is asked.
	/// </summary>
	public class SecureSocketException : Exception
	{
		/// <summary>
		/// Creates the exception with its message.
		/// </summary>
		public SecureSocketException(string message) : base(message)
		{
		}
	}
}
