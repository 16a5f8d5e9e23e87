using System.Net;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// The SOCKS proxy a connection goes through: its address and port, and the
	/// address it shows the outside. Subclasses give the SOCKS version.
	/// </summary>
	public abstract class SocksContext
	{
		/// <summary>
		/// The standard SOCKS port.
		/// </summary>
		public const int DEFAULT_PORT = 1080;

		private string proxyAddress;
		private int proxyPort = DEFAULT_PORT;
		private string publicProxyAddress;

		protected SocksContext()
		{
		}

		protected SocksContext(string proxyAddress)
		{
			this.proxyAddress = proxyAddress;
		}

		protected SocksContext(string proxyAddress, int proxyPort)
		{
			this.proxyAddress = proxyAddress;
			this.proxyPort = proxyPort;
		}

		protected SocksContext(IPAddress proxyAddress) : this(proxyAddress.ToString())
		{
		}

		protected SocksContext(IPAddress proxyAddress, int proxyPort) : this(proxyAddress.ToString(), proxyPort)
		{
		}

		/// <summary>
		/// The proxy's address.
		/// </summary>
		public string ProxyAddress
		{
			get { return proxyAddress; }
			set { proxyAddress = value; }
		}

		/// <summary>
		/// The proxy's port.
		/// </summary>
		public int ProxyPort
		{
			get { return proxyPort; }
			set { proxyPort = value; }
		}

		/// <summary>
		/// The proxy's address as seen from outside, where it differs from ProxyAddress
		/// (used for active-mode transfers when the proxy reports no address of its own).
		/// </summary>
		public string PublicProxyAddress
		{
			get { return publicProxyAddress; }
			set { publicProxyAddress = value; }
		}

		/// <summary>
		/// A helper that speaks this context's SOCKS version.
		/// </summary>
		internal abstract SocksHelper CreateHelper();
	}
}
