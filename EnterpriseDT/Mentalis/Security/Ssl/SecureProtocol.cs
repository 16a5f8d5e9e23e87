using System;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// The protocol versions a secure connection may use (None: plaintext).
	/// </summary>
	[Flags]
	public enum SecureProtocol
	{
		/// <summary>No security</summary>
		None = 0,
		/// <summary>TLS 1.0</summary>
		Tls1 = 1,
		/// <summary>TLS 1.1</summary>
		Tls11 = 2,
		/// <summary>TLS 1.2</summary>
		Tls12 = 4,
		/// <summary>TLS 1.3</summary>
		Tls13 = 8
	}
}
