using System;
using System.Net;
using System.Text;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Net;
using EnterpriseDT.Net.Proxy;

namespace ProxyConnectors
{
	/// <summary>
	/// Connects through an HTTP proxy with CONNECT (basic authentication if a user name
	/// is set). HTTP proxies can't listen, so active mode is not supported.
	/// </summary>
	internal class HttpProxyConnector : ProxyConnector
	{
		private static readonly Logger log = Logger.GetLogger("HttpProxyConnector");

		public HttpProxyConnector(ProxySettings pps) : base(pps)
		{
		}

		public override void Connect(BaseSocket proxyAppSocket, IPAddress address, int port)
		{
			Connect(proxyAppSocket, address.ToString(), port);
		}

		public override void Connect(BaseSocket proxyAppSocket, String address, int port)
		{
			proxyAppSocket.Connect(new IPEndPoint(Resolver.GetHostIpAddress(Settings.ProxyAddress), Settings.ProxyPort));
			string target = address + ":" + port;
			StringBuilder request = new StringBuilder();
			request.Append("CONNECT ").Append(target).Append(" HTTP/1.0\r\n");
			request.Append("Host: ").Append(target).Append("\r\n");
			if (Settings.UserName != null && Settings.UserName.Length > 0)
			{
				string credentials = Settings.UserName + ":" + (Settings.Password != null ? Settings.Password : "");
				request.Append("Proxy-Authorization: Basic ")
					.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials))).Append("\r\n");
			}
			request.Append("\r\n");
			log.Debug("Sending CONNECT " + target);
			proxyAppSocket.Send(Encoding.ASCII.GetBytes(request.ToString()));

			string statusLine = null;
			string line;
			while ((line = ReadLine(proxyAppSocket)).Length > 0)
			{
				if (statusLine == null)
					statusLine = line;
			}
			log.Debug("Proxy replied: " + statusLine);
			string[] parts = statusLine != null ? statusLine.Split(' ') : new string[0];
			if (parts.Length < 2 || parts[1] != "200")
			{
				proxyAppSocket.Close();
				throw new System.IO.IOException("HTTP proxy refused CONNECT to " + target + ": " + statusLine);
			}
		}

		/// <summary>
		/// Reads one header line a byte at a time, so that no data after the headers is taken.
		/// </summary>
		private static string ReadLine(BaseSocket socket)
		{
			StringBuilder line = new StringBuilder();
			byte[] b = new byte[1];
			while (true)
			{
				if (socket.Receive(b) <= 0)
					throw new System.IO.IOException("HTTP proxy closed the connection");
				if (b[0] == '\n')
					break;
				if (b[0] != '\r')
					line.Append((char)b[0]);
			}
			return line.ToString();
		}
	}
}
