/*
 * Event arguments carrying a single boolean, supplied at construction, saying whether the
 * connection is secure.
 */
using System;
using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Net.Ftp.Ssl
{
	public class SSLFTPSecureEventArgs : FTPEventArgs
	{
		private Boolean isSecure = false;

		internal SSLFTPSecureEventArgs(Boolean isSecure)
		{
			this.isSecure = isSecure;
		}
	}
}
