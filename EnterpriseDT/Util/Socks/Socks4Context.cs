using System.Net;

using Socks4Internal;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Provides connection context for a SOCKS4 proxy connection. This
	/// is exactly the same as the standard <a href="SocksContext.html">SocksContext</a>, except
	/// that SOCKS4 requires a user name.
	/// </summary>
	public class Socks4Context : SocksContext
	{
		/// <summary>
		/// An empty user name still gives a valid SOCKS4 request, because only the null terminator
		/// is sent.
		/// </summary>
		const string DefaultUserName = "";
		/// <summary>
		/// With the parameterless constructor the client resolves names. Constructors that take a
		/// user name but no flag set it to false, so SOCKS4A sends names to the proxy instead.
		/// </summary>
		const bool DefaultUseClientNameResolution = true;
		private string userName = DefaultUserName;
		private bool useClientNameResolution = 	DefaultUseClientNameResolution;

		/// <summary>
		/// Create a new Socks4Context.
		/// </summary>
		public Socks4Context() : base()
		{
			userName = DefaultUserName;
			useClientNameResolution = DefaultUseClientNameResolution;
		}

		/// <summary>
		/// Create a new Socks4Context, setting the current <see cref="SocksContext.ProxyAddress"/>
		/// and <see cref="Socks4Context.UserName"/>
		/// </summary>
		/// <param name="proxyAddress">
		/// The (default) proxy address to use for SOCKS. This can be set 
		/// at runtime to a value other than that set on construction.
		/// </param>
		/// <param name="userName"></param>
		public Socks4Context(string proxyAddress, string userName)
			: base(proxyAddress)
		{
			this.userName = userName;
			// False means host names are passed to the proxy through SOCKS4A rather than resolved
			// locally.
			this.useClientNameResolution = false;
		}

		/// <summary>
		/// Create a new Socks4Context, setting the current <see cref="SocksContext.ProxyAddress"/>
		/// and <see cref="Socks4Context.UserName"/>
		/// </summary>
		/// <param name="proxyAddress">
		/// The (default) proxy address to use for SOCKS. This can be set 
		/// at runtime to a value other than that set on construction.
		/// </param>
		/// <param name="userName"></param>
		public Socks4Context(string proxyAddress, string userName, bool useClientNameResolution)
			: base(proxyAddress)
		{
			this.userName = userName;
			this.useClientNameResolution = useClientNameResolution;
		}

		/// <summary>
		/// Create a new Socks4Context, setting the current <see cref="SocksContext.ProxyAddress"/>
		/// and <see cref="SocksContext.ProxyPort"/>
		/// </summary>
		/// <param name="proxyAddress">
		/// The (default) proxy address to use for SOCKS. This can be set 
		/// at runtime to a value other than that set on construction.
		/// </param>
		/// <param name="proxyPort">
		/// The (default) proxy port to use for SOCKS. This can be set 
		/// at runtime to a value other than that set on construction.
		/// </param>
		public Socks4Context(string proxyAddress, int proxyPort, string userName)
			: base(proxyAddress,proxyPort)
		{
			this.userName = userName;
			this.useClientNameResolution = false;
		}

		/// <summary>
		/// Create a new Socks4Context, setting the current <see cref="SocksContext.ProxyAddress"/>
		/// and <see cref="SocksContext.ProxyPort"/>
		/// </summary>
		/// <param name="proxyAddress">
		/// The (default) proxy address to use for SOCKS. This can be set 
		/// at runtime to a value other than that set on construction.
		/// </param>
		/// <param name="proxyPort">
		/// The (default) proxy port to use for SOCKS. This can be set 
		/// at runtime to a value other than that set on construction.
		/// </param>
		public Socks4Context(string proxyAddress, int proxyPort, string userName, bool useClientNameResolution)
			: base(proxyAddress,proxyPort)
		{
			this.userName = userName;
			this.useClientNameResolution = useClientNameResolution;
		}

		/// <summary>
		/// Create a new Socks4Context, setting the current <see cref="SocksContext.ProxyAddress"/>.
		/// </summary>
		/// <param name="proxyAddress">
		/// The (default) proxy address to use for SOCKS. This can be set 
		/// at runtime to a value other than that set on construction.
		/// </param>
		public Socks4Context(IPAddress proxyAddress, string userName,bool useClientNameResolution)
			: base(proxyAddress)
		{
			this.userName = userName;
			this.useClientNameResolution = useClientNameResolution;
		}

		/// <summary>
		/// Create a new Socks4Context.
		/// </summary>
		public Socks4Context(IPAddress proxyAddress, int proxyPort, string userName, bool useClientNameResolution)
			: base(proxyAddress, proxyPort)
		{
			this.userName = userName;
			this.useClientNameResolution = useClientNameResolution;
		}

		internal override SocksHelper CreateHelper()
		{
			// Each call returns a new helper that reads this context's settings when it runs.
			return new Socks4Helper(this);
		}

		/// <summary>
		/// Get or set the current user name to use for authentication with the SOCKS proxy. SOCKS4
		/// does not support password authentication.
		/// </summary>
		public string UserName
		{
			get
			{
				return userName;
			}
			// A null value is allowed here; the helper replaces it with an empty string before it
			// builds a request.
			set{userName = value;}
		}

		/// <summary>
		/// Get or set whether the client or the proxy should be resolving DNS address names.
		/// </summary>
		public bool UseClientNameResolution
		{
			get
			{
				return useClientNameResolution;
			}
			// Dotted IPv4 literals are always sent as addresses, whatever this setting is.
			set{useClientNameResolution = value;}
		}

		/// <summary>
		/// Returns a string representation of this 
		/// context, recommended only for debugging.
		/// </summary>
		/// <returns>The proxy address, port and version.</returns>
		public override string ToString()
		{
			return "SOCKS4 - " + ProxyAddress + ":" + ProxyPort;
		}
	}
}
