using System;
using System.Net;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Net;
using EnterpriseDT.Net.Proxy;

namespace ProxyConnectors
{
	/// <summary>
	/// Connects through a SOCKS4, SOCKS4A or SOCKS5 proxy; listens for active-mode data
	/// connections with BIND.
	/// </summary>
	internal class SocksProxyConnector : ProxyConnector
	{
		private static readonly Logger log = Logger.GetLogger("SocksProxyConnector");

		private SocksContext context;

		/// <summary>
		/// The helper of the last request; BIND's second reply is read through it.
		/// </summary>
		private SocksHelper helper;

		/// <summary>
		/// A connector for the SOCKS proxy the settings describe.
		/// </summary>
		public SocksProxyConnector(ProxySettings pps) : base(pps)
		{
			context = CreateContext(pps);
		}

		/// <summary>
		/// A connector for the SOCKS context.
		/// </summary>
		public SocksProxyConnector(SocksContext ctx)
		{
			context = ctx;
		}

		private static SocksContext CreateContext(ProxySettings pps)
		{
			SocksContext ctx;
			switch (pps.ProxyType)
			{
				case ProxyType.Socks4:
					ctx = new Socks4Context(pps.ProxyAddress, pps.ProxyPort, pps.UserName, true);
					break;
				case ProxyType.Socks4A:
					ctx = new Socks4Context(pps.ProxyAddress, pps.ProxyPort, pps.UserName, false);
					break;
				default:
					Socks5Context socks5 = new Socks5Context(pps.ProxyAddress, pps.ProxyPort);
					if (pps.NullAuthenticationEnabled)
						socks5.AuthMethods.Add(new Socks5NoAuthMethod());
					if (pps.PasswordAuthenticationEnabled)
						socks5.AuthMethods.Add(new Socks5UserNamePasswordAuthMethod(pps.UserName, pps.Password));
					ctx = socks5;
					break;
			}
			ctx.PublicProxyAddress = pps.PublicProxyAddress;
			return ctx;
		}

		/// <summary>
		/// Opens the TCP connection to the proxy.
		/// </summary>
		private void ConnectToProxy(BaseSocket socket)
		{
			log.Debug("Connecting to " + context);
			socket.Connect(new IPEndPoint(Resolver.GetHostIpAddress(context.ProxyAddress), context.ProxyPort));
		}

		public override void Connect(BaseSocket proxyAppSocket, IPAddress address, int port)
		{
			ConnectToProxy(proxyAppSocket);
			helper = context.CreateHelper();
			helper.Connect(SocksCommand.CONNECT, proxyAppSocket, address, port);
			helper.ReadResponse(proxyAppSocket);
		}

		public override void Connect(BaseSocket proxyAppSocket, String address, int port)
		{
			ConnectToProxy(proxyAppSocket);
			helper = context.CreateHelper();
			helper.Connect(SocksCommand.CONNECT, proxyAppSocket, address, port);
			helper.ReadResponse(proxyAppSocket);
		}

		/// <summary>
		/// Asks the proxy to listen for a connection from the address (BIND); the address and
		/// port it listens on are then <see cref="ProxyConnector.GetProxyHost"/> and
		/// <see cref="ProxyConnector.GetProxyPort"/>.
		/// </summary>
		public override void Listen(BaseSocket proxyAppSocket, IPAddress address)
		{
			ConnectToProxy(proxyAppSocket);
			helper = context.CreateHelper();
			helper.Connect(SocksCommand.BIND, proxyAppSocket, address, 0);
			ReadBindReply(proxyAppSocket);
		}

		public override void Listen(BaseSocket proxyAppSocket, String host)
		{
			ConnectToProxy(proxyAppSocket);
			helper = context.CreateHelper();
			helper.Connect(SocksCommand.BIND, proxyAppSocket, host, 0);
			ReadBindReply(proxyAppSocket);
		}

		private void ReadBindReply(BaseSocket proxyAppSocket)
		{
			helper.ReadResponse(proxyAppSocket);
			// a proxy that reports no address of its own is reached at its public address
			ProxyHost = helper.boundAddress != null ? helper.boundAddress
				: (context.PublicProxyAddress != null ? context.PublicProxyAddress : context.ProxyAddress);
			ProxyPort = helper.boundPort;
			log.Debug("Proxy listening on " + ProxyHost + ":" + ProxyPort);
		}

		/// <summary>
		/// Waits for the proxy's second BIND reply, sent when the server has connected.
		/// </summary>
		public override void Accept(BaseSocket proxyAppSocket)
		{
			helper.ReadResponse(proxyAppSocket);
		}
	}
}
