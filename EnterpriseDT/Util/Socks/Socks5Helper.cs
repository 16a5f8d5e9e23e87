using System;
using System.Net;
using System.Net.Sockets;

using EnterpriseDT.Net;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Helper for SOCKS5 (RFC 1928): the method negotiation, the authentication of the
	/// chosen method, then the request and its reply.
	/// </summary>
	internal class Socks5Helper : SocksHelper
	{
		private const byte Version = 5;
		private const byte NoAcceptableMethods = 0xFF;
		private const byte AddressIPv4 = 1;
		private const byte AddressDomain = 3;
		private const byte AddressIPv6 = 4;

		private static readonly Logger log = Logger.GetLogger("Socks5Helper");

		private Socks5Context context;

		internal Socks5Helper(Socks5Context ctx)
		{
			this.context = ctx;
		}

		internal override void Connect(SocksCommand command, BaseSocket socket, string host, int port)
		{
			// Dotted addresses are sent as IP addresses rather than as domain names.
			if (isDottedAddress(host))
			{
				Connect(command, socket, IPAddress.Parse(host), port);
				return;
			}
			// The domain name is prefixed by a single length byte, so it can hold at most 255.
			if (host.Length > 255)
				throw new SocksException("Host name too long - maximum {0} characters.", 255);
			byte[] name = convertString(host);
			byte[] address = new byte[name.Length + 1];
			// For "example.com" the field is 12 bytes: 11, then the 11 name bytes.
			address[0] = (byte)name.Length;
			Array.Copy(name, 0, address, 1, name.Length);
			SendRequest(command, socket, AddressDomain, address, port);
		}

		internal override void Connect(SocksCommand command, BaseSocket socket, IPAddress address, int port)
		{
			// Any address that is not IPv6 is sent as IPv4.
			byte type = address.AddressFamily == AddressFamily.InterNetworkV6 ? AddressIPv6 : AddressIPv4;
			SendRequest(command, socket, type, address.GetAddressBytes(), port);
		}

		/// <summary>
		/// Negotiates the authentication method, then sends the request.
		/// </summary>
		private void SendRequest(SocksCommand command, BaseSocket socket, byte addressType, byte[] address, int port)
		{
			// The port travels in two bytes.
			if (port < 0 || port > 65535)
				throw new SocksException("Invalid port number {0}.", port);
			// The proxy expects method negotiation and authentication to finish before any
			// request.
			Negotiate(socket);

			// +----+-----+-------+------+----------+----------+
			// |VER | CMD |  RSV  | ATYP | DST.ADDR | DST.PORT |
			// +----+-----+-------+------+----------+----------+
			byte[] request = new byte[4 + address.Length + 2];
			request[0] = Version;
			request[1] = (byte)command;
			request[2] = 0;
			request[3] = addressType;
			Array.Copy(address, 0, request, 4, address.Length);
			// The port is big-endian: 8080 becomes 0x1F, 0x90.
			request[4 + address.Length] = (byte)((port >> 8) & 0xFF);
			request[5 + address.Length] = (byte)(port & 0xFF);
			log.Debug("Sending SOCKS5 " + command + " request:");
			DumpByteArray(log, "  ", request);
			socket.Send(request);
		}

		/// <summary>
		/// Offers the context's authentication methods ("no authentication" if it has none)
		/// and runs the one the proxy picks.
		/// </summary>
		private void Negotiate(BaseSocket socket)
		{
			Socks5AuthMethodCollection methods = context.AuthMethods;
			byte[] greeting;
			if (methods.Count == 0)
			{
				// With no methods configured, only "no authentication" is offered.
				greeting = new byte[] { Version, 1, Socks5NoAuthMethod.CODE };
			}
			else
			{
				greeting = new byte[2 + methods.Count];
				greeting[0] = Version;
				greeting[1] = (byte)methods.Count;
				int i = 2;
				foreach (Socks5AuthMethod method in methods)
					greeting[i++] = method.Code;
			}
			log.Debug("Sending SOCKS5 greeting:");
			DumpByteArray(log, "  ", greeting);
			socket.Send(greeting);

			// The reply is the version followed by the chosen method code.
			byte[] response = ReadFully(socket, 2);
			if (response[0] != Version)
			{
				socket.Close();
				throw new SocksException("Invalid SOCKS5 server response: byte 0 = {0}", response[0]);
			}
			if (response[1] == NoAcceptableMethods)
			{
				socket.Close();
				throw new SocksException("SOCKS5 server accepts none of the authentication methods offered.");
			}
			// No method object is needed when nothing was configured. Otherwise even "no
			// authentication" must be one of the offered methods.
			if (response[1] == Socks5NoAuthMethod.CODE && methods.Count == 0)
				return;
			Socks5AuthMethod chosen = methods.GetMethodByCode(response[1]);
			if (chosen == null)
			{
				socket.Close();
				throw new SocksException("SOCKS5 server chose an authentication method not offered: {0}", response[1]);
			}
			chosen.Authenticate(socket);
		}

		internal override void ReadResponse(BaseSocket socket)
		{
			// +----+-----+-------+------+----------+----------+
			// |VER | REP |  RSV  | ATYP | BND.ADDR | BND.PORT |
			// +----+-----+-------+------+----------+----------+
			byte[] header = ReadFully(socket, 4);
			log.Debug("SOCKS5 response received:");
			DumpByteArray(log, "  ", header);
			if (header[0] != Version)
			{
				socket.Close();
				throw new SocksException("Invalid SOCKS5 server response: byte 0 = {0}", header[0]);
			}
			// Zero is success. Every other code ends the request with its text.
			if (header[1] != 0)
			{
				socket.Close();
				throw new SocksException("SOCKS5 request failed: {0}", ReplyText(header[1]));
			}
			// ATYP decides what follows: 4 bytes, 16 bytes, or a length byte and that many name
			// bytes.
			switch (header[3])
			{
				case AddressIPv4:
					boundAddress = ParseIPAddress(ReadFully(socket, 4), 0);
					break;
				case AddressIPv6:
					boundAddress = new IPAddress(ReadFully(socket, 16)).ToString();
					break;
				case AddressDomain:
					int length = ReadFully(socket, 1)[0];
					boundAddress = System.Text.Encoding.ASCII.GetString(ReadFully(socket, length));
					break;
				default:
					socket.Close();
					throw new SocksException("Invalid SOCKS5 server response: address type {0}", header[3]);
			}
			byte[] port = ReadFully(socket, 2);
			boundPort = ParsePort(port[0], port[1]);
			// An unspecified bound address means the proxy gave none, and it is kept as null.
			if (boundAddress == "0.0.0.0" || boundAddress == "::")
				boundAddress = null;
			if (log.DebugEnabled)
				log.Debug("Binding address is " + (boundAddress != null ? boundAddress + " " + boundPort : "unknown"));
		}

		private static string ReplyText(byte code)
		{
			switch (code)
			{
				case 1: return "general SOCKS server failure";
				case 2: return "connection not allowed by ruleset";
				case 3: return "network unreachable";
				case 4: return "host unreachable";
				case 5: return "connection refused";
				case 6: return "TTL expired";
				case 7: return "command not supported";
				case 8: return "address type not supported";
				default: return "reply code " + code;
			}
		}

		/// <summary>
		/// Reads exactly count bytes.
		/// </summary>
		private static byte[] ReadFully(BaseSocket socket, int count)
		{
			byte[] result = new byte[count];
			int read = 0;
			while (read < count)
			{
				// Receive may return fewer bytes than asked for, hence the loop. Each call asks
				// only for what is still missing, so bytes after the SOCKS reply stay unread for
				// the tunnelled stream.
				byte[] chunk = new byte[count - read];
				int n = socket.Receive(chunk);
				// A return of zero means the proxy closed the connection. Without this check the
				// loop would spin forever.
				if (n <= 0)
					throw new SocksException("SOCKS5 server closed the connection.");
				Array.Copy(chunk, 0, result, read, n);
				read += n;
			}
			return result;
		}
	}
}
