using System.Net;


namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Socks5Context provides connection context for a SOCKS5 proxy connection. 
	/// In addition to the standard <a href="SocksContext.html">SocksContext</a> it holds
	/// the authentication methods to offer to the SOCKS5 proxy.
	/// </summary>
	public class Socks5Context : SocksContext
	{
		/// <summary>Code of the "no authentication" method (see Socks5NoAuthMethod)</summary>
		public const byte AUTH_NONE = Socks5NoAuthMethod.CODE;
		/// <summary>Code of the user name/password method (see Socks5UserNamePasswordAuthMethod)</summary>
		public const byte AUTH_USERPASS = Socks5UserNamePasswordAuthMethod.CODE;

		/// <summary>
		/// This collection is shared by reference, so callers add and remove methods through the
		/// AuthMethods property.
		/// </summary>
		private Socks5AuthMethodCollection authMethods =
			new Socks5AuthMethodCollection();

		/// <summary>
		/// Create a new Socks5Context.
		/// </summary>
		public Socks5Context():base(){}

		/// <summary>
		/// Create a new Socks5Context.
		/// </summary>
		public Socks5Context(string proxyAddress):base(proxyAddress){}

		/// <summary>
		/// Create a new Socks5Context.
		/// </summary>
		public Socks5Context(string proxyAddress, int proxyPort):
			base(proxyAddress,proxyPort){}

		/// <summary>
		/// Create a new Socks5Context.
		/// </summary>
		public Socks5Context(IPAddress proxyAddress):base(proxyAddress){}

		/// <summary>
		/// Create a new Socks5Context.
		/// </summary>
		public Socks5Context(IPAddress proxyAddress, int proxyPort):
			base(proxyAddress,proxyPort){}

		internal override SocksHelper CreateHelper()
		{
			// The helper reads the auth methods from this context when it connects.
			return new Socks5Helper(this);
		}

		/// <summary>
		/// Get the collection of Socks5AuthMethod that define
		/// the available authentication methods for use with
		/// the SOCKS5 proxy.
		/// </summary>
		public Socks5AuthMethodCollection AuthMethods
		{
			get
			{
				return authMethods;
			}
		}

		/// <summary>
		/// Returns a string representation of this 
		/// context, recommended only for debugging.
		/// </summary>
		/// <returns>The proxy address, port and version.</returns>
		public override string ToString()
		{
			return "SOCKS5 - " + ProxyAddress + ":" + ProxyPort;
		}
	}
}
