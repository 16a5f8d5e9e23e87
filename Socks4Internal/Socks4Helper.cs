using System;	// Exception,Array,byte
using System.Net;
using System.Net.Sockets;

using EnterpriseDT.Net;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Util.Debug;

namespace Socks4Internal
{
	/// <summary>
	/// Helper class for SOCKS4.
	/// </summary>
	internal class Socks4Helper : SocksHelper
	{
		// Reference to parent context, providing all client-side request information
		private Socks4Context context;
		// The logging channel to use for this class
		private static readonly Logger log = Logger.GetLogger("Socks4Helper");

		internal Socks4Helper(Socks4Context ctx)
		{
			this.context = ctx;
		}

		internal override void Connect(SocksCommand command, BaseSocket socket,string host,int port)
		{
			// Resolve host if real name supplied - if done on client
			if (context.UseClientNameResolution || isDottedAddress(host))
			{
				if(isDottedAddress(host))
				{
					try
					{
						Connect(command,socket,IPAddress.Parse(host),port);
					}
					catch(FormatException e)
					{
						throw new SocksException(e,"Address is invalid, {0}.",host);
					}
				}
				else
				{
					// The resolved address must be IPv4, or the overload below throws.
					Connect(command,socket,Resolver.GetHostIpAddress(host),port);
				}
			}
			else
			{
				// Use SOCKS4A extensions and let server resolve name
				log.Debug("Using SOCKS4A to send address to server - " + host + ".");
				Connect(command,socket,convertString(host),port,true);
			}
		}

		internal override void Connect(SocksCommand command, BaseSocket socket, IPAddress address, int port)
		{
			// Only IPv4 addresses can be used with SOCKS4
			if (address.AddressFamily.ToString() != ProtocolFamily.InterNetwork.ToString())
                throw new SocksException("SOCKS4 can only be used with IPv4 addresses.");
			byte[] addr = address.GetAddressBytes();
			Connect(command,socket,addr,port,false);
		}

		/// <summary>
		/// Connect using SOCKS4 or SOCKS4A
		/// </summary>
		/// <param name="command">
		/// Command - CONNECT or BIND.
		/// </param>
		/// <param name="socket">
		/// Socket to use (must already be connected to SOCKS proxy).
		/// </param>
		/// <param name="address">
		/// Address as a byte array - might be IPv4 byte array or host name bytes [SOCKS4A].
		/// </param>
		/// <param name="port">
		/// Port, 0-131071.
		/// </param>
		/// <param name="use4A">
		/// Whether to use SOCKS4A - true if address provided is a host name.
		/// </param>
		private void Connect(SocksCommand command, BaseSocket socket, byte[] address, int port, bool use4A)
		{
			// The port is written into two bytes, so values above 65535 lose their high bits.
			if (port < 0 || port >= 131072)
                throw new SocksException("Invalid port number {0}.", port);
			// A null user name is replaced with an empty one and written back to the shared
			// context.
			if (context.UserName == null)
				context.UserName = "";
			// Build connection request, send it
			log.Debug("Building SOCKS4 request:");
			log.Debug("  Version  = 4" + (use4A ? "A" : ""));
			log.Debug("  Command  = " + command);
			log.Debug("  Address  = " + 
				FormatAddress(address));
			log.Debug("  Port     = " + port);
			log.Debug("  Username = " + context.UserName);
			// Request layout: 8 fixed bytes, then the user id, then a NUL. For example, user "bob"
			// gives 8+3+1 = 12 bytes. SOCKS4A then adds the host name and another NUL.
			int length = 8 + context.UserName.Length + 1;
			int totalLength = length + (use4A ? (address.Length + 1) : 0);
			byte[] request = new byte[totalLength];
			request[0] = (byte)4;
			request[1] = (byte)command;
			request[2] = (byte) ((port >> 8) & 0x000000FF);
			request[3] = (byte) (port & 0x000000FF);
			if (use4A)
			{
				// SOCKS4A - server name resolution enabled, last element of address is non-zero terminated string
				request[4] = (byte)0;
				request[5] = (byte)0;
				request[6] = (byte)0;
				request[7] = (byte)1;
			}
			else
			{
				// SOCKS4 - standard operation, IP address
				Array.Copy(address, 0, request, 4, 4);
			}
			// The number of bytes copied is the character count, which assumes convertString gives
			// one byte per character.
			Array.Copy(convertString(context.UserName), 0, request, 8, context.UserName.Length);
			request[8 + context.UserName.Length] = (byte) 0;
			if (use4A)
			{
				Array.Copy(address,0,request,length,address.Length);
				request[length + address.Length] = 0;
			}
			log.Debug("Sending SOCKS4 request:");
			DumpByteArray(log, "  ", request);
			socket.Send(request);
		}

		internal override void ReadResponse(BaseSocket socket)
		{
			// Receive and read response
			byte[] response = new byte[8];
			socket.Receive(response);
			log.Debug("SOCKS4 Response received:");
			DumpByteArray(log, "  ", response);
			if (response[0] != 0)
			{
				socket.Close();
                throw new SocksException("Invalid SOCKS4 server response: byte 0 = {0}", response[0]);
			}
            // Each reply code is accepted in two forms: the standard value (0x5A to 0x5D) and the
            // same value plus 0x36.
            switch (response[1])
            {
                case (0x5A):
                case (0x90):
                    // request granted
                    break;
                case (0x5B):
                case (0x91):
                    // request rejected
                    socket.Close();
                    throw new SocksException("Socks request rejected or failed.");
                case (0x5C):
                case (0x92):
                    // request rejected - no identd
                    socket.Close();
                    throw new SocksException("Socks request rejected because SOCKS server cannot connect to identd on the client.");
                case (0x5D):
                case (0x93):
                    // request rejected - identd mismatch
                    socket.Close();
                    throw new SocksException("Socks request rejected because the client program and identd report different user-ids.");
                default:
                    // Not a valid response
                    socket.Close();
                    throw new SocksException("Invalid SOCKS4 server response: byte 1 = {0}", response[1]);
            }

            // If the server returns 0.0.0.0 then no bound address is known
            boundAddress = ParseIPAddress(response, 4);
            if (boundAddress == "0.0.0.0")
                boundAddress = null;
            boundPort = ParsePort(response[2], response[3]);
            if (log.DebugEnabled)
                log.Debug("Binding address is " + (boundAddress != null ? boundAddress + " " + boundPort.ToString() : "unknown"));
		}
	}
}
