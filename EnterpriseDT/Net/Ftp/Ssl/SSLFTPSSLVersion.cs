namespace EnterpriseDT.Net.Ftp.Ssl
{
	/// <summary>
	/// SSL/TLS versions, lowest first: SecureFTPConnection walks them in this order.
	/// </summary>
	public enum SSLFTPSSLVersion
	{
		/// <summary>Let the version be chosen (the lowest enabled one)</summary>
		DETECT,
		/// <summary>TLS 1.0</summary>
		TLS1,
		/// <summary>TLS 1.1</summary>
		TLS11,
		/// <summary>TLS 1.2</summary>
		TLS12,
		/// <summary>TLS 1.3</summary>
		TLS13
	}
}
