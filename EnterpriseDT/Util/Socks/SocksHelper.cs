using System;
using System.Net;
using System.Text;

using EnterpriseDT.Net;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Speaks one SOCKS version over a socket already connected to the proxy: sends a
	/// CONNECT or BIND request and reads the reply, which gives the address the proxy
	/// bound (<see cref="boundAddress"/>, <see cref="boundPort"/>).
	/// </summary>
	internal abstract class SocksHelper
	{
		/// <summary>The address in the proxy's last reply (null if none)</summary>
		internal string boundAddress;

		/// <summary>The port in the proxy's last reply</summary>
		internal int boundPort;

		internal abstract void Connect(SocksCommand command, BaseSocket socket, string host, int port);

		internal abstract void Connect(SocksCommand command, BaseSocket socket, IPAddress address, int port);

		/// <summary>
		/// Reads the proxy's reply to a request; throws <see cref="SocksException"/> if refused.
		/// </summary>
		internal abstract void ReadResponse(BaseSocket socket);

		/// <summary>
		/// The string's characters as single bytes.
		/// </summary>
		internal static byte[] convertString(string s)
		{
			return Encoding.ASCII.GetBytes(s);
		}

		/// <summary>
		/// Logs the bytes in hex, sixteen to a line.
		/// </summary>
		internal static void DumpByteArray(Logger log, string prefix, byte[] bytes)
		{
			if (!log.DebugEnabled)
				return;
			StringBuilder line = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				line.Append(bytes[i].ToString("X2")).Append(' ');
				if (i % 16 == 15 || i == bytes.Length - 1)
				{
					log.Debug(prefix + line.ToString());
					line.Length = 0;
				}
			}
		}

		/// <summary>
		/// Four bytes as a dotted address; other lengths as text (a SOCKS4A host name).
		/// </summary>
		internal static string FormatAddress(byte[] address)
		{
			if (address.Length == 4)
				return ParseIPAddress(address, 0);
			return Encoding.ASCII.GetString(address);
		}

		/// <summary>
		/// The four bytes at the offset as a dotted address.
		/// </summary>
		internal static string ParseIPAddress(byte[] bytes, int offset)
		{
			return bytes[offset] + "." + bytes[offset + 1] + "." + bytes[offset + 2] + "." + bytes[offset + 3];
		}

		/// <summary>
		/// A port from its two bytes, high byte first.
		/// </summary>
		internal static int ParsePort(byte high, byte low)
		{
			return (high << 8) | low;
		}

		/// <summary>
		/// True if the host is a dotted IPv4 address.
		/// </summary>
		internal static bool isDottedAddress(string host)
		{
			string[] parts = host.Split('.');
			if (parts.Length != 4)
				return false;
			foreach (string part in parts)
			{
				int value;
				if (part.Length == 0 || part.Length > 3 || !int.TryParse(part, out value) || value > 255)
					return false;
			}
			return true;
		}
	}
}
