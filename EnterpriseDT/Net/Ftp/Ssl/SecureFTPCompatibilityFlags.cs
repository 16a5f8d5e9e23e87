using System;

namespace EnterpriseDT.Net.Ftp.Ssl
{
	/// <summary>
	/// Switches off parts of the SSL closure for servers that don't handle them.
	/// </summary>
	[Flags]
	public enum SecureFTPCompatibilityFlags
	{
		/// <summary>Standard behaviour</summary>
		Standard = 0,
		/// <summary>Don't wait for the server's reply to the control channel's SSL shutdown</summary>
		SSLDisableControlWaitOnShutdownSSL = 1,
		/// <summary>Don't send an SSL closure on the data channel</summary>
		SSLDisableDataClosure = 2,
		/// <summary>Don't wait for the data channel's SSL closure to complete</summary>
		SSLDisableDataWaitOnClose = 4
	}
}
