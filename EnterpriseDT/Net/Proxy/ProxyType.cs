namespace EnterpriseDT.Net.Proxy
{
	/// <summary>
	/// The kind of proxy a connection goes through.
	/// </summary>
	public enum ProxyType
	{
		/// <summary>Direct connection</summary>
		NoProxy,
		/// <summary>HTTP proxy (CONNECT)</summary>
		Http,
		/// <summary>SOCKS4 proxy; the client resolves host names</summary>
		Socks4,
		/// <summary>SOCKS4A proxy; the proxy resolves host names</summary>
		Socks4A,
		/// <summary>SOCKS5 proxy</summary>
		Socks5
	}
}
