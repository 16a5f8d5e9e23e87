using System;
using System.Net;
using System.Net.Sockets;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Looks up host names.
	/// </summary>
	internal class Resolver
	{
		/// <summary>
		/// The host's first IPv4 address, else its first address.
		/// </summary>
		internal static IPAddress GetHostIpAddress(string host)
		{
			IPAddress address;
			if (IPAddress.TryParse(host, out address))
				return address;
			IPAddress[] addresses = Dns.GetHostAddresses(host);
			if (addresses.Length == 0)
				throw new SocksException("Could not resolve host {0}.", host);
			foreach (IPAddress a in addresses)
				if (a.AddressFamily == AddressFamily.InterNetwork)
					return a;
			return addresses[0];
		}
	}
}
