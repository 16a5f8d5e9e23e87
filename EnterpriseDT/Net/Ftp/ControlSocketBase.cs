using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Net.Proxy;
using ProxyConnectors;
using ProxyConnectorFactories;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// The FTP control connection: connects (directly or through a proxy), sends
	/// commands, reads single- and multi-line replies, and sets up data connections
	/// with PASV/EPSV or PORT/EPRT. The TLS control socket derives from it.
	/// </summary>
	public class ControlSocketBase
	{
		private Logger log = Logger.GetLogger("FTPControlSocket");

		/// <summary>
		/// The end of each command line.
		/// </summary>
		private const string EOL = "\r\n";

		/// <summary>
		/// How many ports of the active range are tried before giving up.
		/// </summary>
		private const int MaxActivePortTries = 100;

		private static Random random = new Random();

		/// <summary>
		/// The proxy connections go through (null for direct connections).
		/// </summary>
		internal ProxyConnector proxyConnector;

		/// <summary>
		/// The control connection's socket.
		/// </summary>
		internal BaseSocket controlSock;

		/// <summary>
		/// The server's control port.
		/// </summary>
		internal int controlPort;

		internal ILogTag logTag;

		private string remoteHost;
		private int timeout;
		private Encoding encoding;
		private StreamReader reader;
		private Stream writer;
		private bool forceConnectModeExtensions = false;
		private bool strictReturnCodes = false;
		private bool autoPassiveIPSubstitution = true;
		private IPAddress activeIPAddress;
		private PortRange activePortRange = new PortRange();

		/// <summary>
		/// Raised with each command sent (passwords masked).
		/// </summary>
		internal event FTPMessageHandler CommandSent;

		/// <summary>
		/// Raised with each reply received.
		/// </summary>
		internal event FTPMessageHandler ReplyReceived;

		/// <summary>
		/// For subclasses, which call <see cref="Initialize(BaseSocket, SocksContext, ProxySettings, string, int, int, Encoding)"/>
		/// with their own socket.
		/// </summary>
		internal ControlSocketBase(ILogTag logTag)
		{
			this.logTag = logTag;
		}

		/// <summary>
		/// Connects a plain TCP control connection.
		/// </summary>
		/// <param name="ctx">SOCKS context (null if none)</param>
		/// <param name="pps">proxy settings (null or NoProxy if none)</param>
		/// <param name="host">the server</param>
		/// <param name="port">the server's control port</param>
		/// <param name="timeout">timeout in milliseconds (0 means none)</param>
		/// <param name="encoding">the encoding of commands and replies (null: ASCII)</param>
		/// <param name="logTag">log tag</param>
		internal ControlSocketBase(SocksContext ctx, ProxySettings pps, string host, int port, int timeout,
			Encoding encoding, ILogTag logTag)
			: this(logTag)
		{
			Initialize(new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logTag),
				ctx, pps, host, port, timeout, encoding);
		}

		/// <summary>
		/// Connects the socket to the server (through the SOCKS context or the proxy, if
		/// set), calls <see cref="OnControlPortConnected"/>, and opens the streams. The
		/// greeting is left for the client to read with <see cref="ReadReply"/>.
		/// </summary>
		internal void Initialize(BaseSocket sock, SocksContext ctx, ProxySettings pps, string host, int port, int timeout,
			Encoding encoding)
		{
			this.remoteHost = host;
			this.controlPort = port;
			this.timeout = timeout;
			this.encoding = encoding != null ? encoding : Encoding.ASCII;
			proxyConnector = ProxyConnectorFactory.Create(ctx, pps);

			if (proxyConnector != null)
				log.Debug("Connecting to " + host + ":" + port + " through " + proxyConnector.GetType().Name);
			else
				log.Debug("Connecting to " + host + ":" + port);
			controlSock = sock;
			Connect(sock, host, port);
			sock.SetTimeout(timeout);
			OnControlPortConnected(sock, host, port);
			InitStreams();
		}

		/// <summary>
		/// Connects a socket to the host, directly or through the proxy.
		/// </summary>
		private void Connect(BaseSocket sock, string host, int port)
		{
			if (proxyConnector != null)
				proxyConnector.Connect(sock, host, port);
			else
				sock.Connect(new IPEndPoint(Resolver.GetHostIpAddress(host), port), timeout);
		}

		/// <summary>
		/// Called once a socket is connected to the server, before anything is read from it.
		/// </summary>
		/// <param name="s">the socket</param>
		/// <param name="host">the server</param>
		/// <param name="port">the port connected to</param>
		internal virtual void OnControlPortConnected(BaseSocket s, string host, int port)
		{
			log.Debug("Connected to " + host + ":" + port);
		}

		/// <summary>
		/// Opens the reader and writer over the control socket's stream.
		/// </summary>
		internal void InitStreams()
		{
			Stream stream = controlSock.GetStream();
			reader = new StreamReader(stream, encoding, false);
			writer = stream;
		}

		/// <summary>
		/// The encoding of commands and replies.
		/// </summary>
		internal Encoding Encoding
		{
			get { return encoding; }
		}

		/// <summary>
		/// Timeout in milliseconds of the control and data sockets (0 means none).
		/// </summary>
		internal int Timeout
		{
			get { return timeout; }
			set
			{
				timeout = value;
				if (controlSock != null)
					controlSock.SetTimeout(value);
			}
		}

		/// <summary>
		/// Use EPSV and EPRT even for IPv4.
		/// </summary>
		public bool ForceConnectModeExtensions
		{
			get { return forceConnectModeExtensions; }
			set { forceConnectModeExtensions = value; }
		}

		/// <summary>
		/// If false, a reply is accepted when its first digit matches that of an expected
		/// code; if true, the whole code must match.
		/// </summary>
		internal bool StrictReturnCodes
		{
			get { return strictReturnCodes; }
			set { strictReturnCodes = value; }
		}

		/// <summary>
		/// If set, passive connections go to the control connection's address rather than
		/// the address in the PASV reply (which is wrong behind NAT).
		/// </summary>
		internal bool AutoPassiveIPSubstitution
		{
			get { return autoPassiveIPSubstitution; }
			set { autoPassiveIPSubstitution = value; }
		}

		/// <summary>
		/// The address sent in PORT (null: the control connection's local address).
		/// </summary>
		internal IPAddress ActiveIPAddress
		{
			get { return activeIPAddress; }
			set { activeIPAddress = value; }
		}

		/// <summary>
		/// The ports active-mode connections listen on.
		/// </summary>
		internal PortRange ActivePortRange
		{
			get { return activePortRange; }
			set { activePortRange = value; }
		}

		/// <summary>
		/// Closes the control connection.
		/// </summary>
		internal void Close()
		{
			log.Debug("Closing control socket");
			try
			{
				if (reader != null)
					reader.Close();
			}
			catch (Exception ex)
			{
				log.Debug("Closing reader: " + ex.Message);
			}
			controlSock.Close();
		}

		/// <summary>
		/// Sends a command and reads its reply.
		/// </summary>
		public FTPReply SendCommand(string command)
		{
			WriteCommand(command);
			return ReadReply();
		}

		/// <summary>
		/// Sends a command without reading a reply.
		/// </summary>
		internal void WriteCommand(string command)
		{
			string logText = command.StartsWith("PASS ") ? "PASS ********" : command;
			log.Debug("---> " + logText);
			if (CommandSent != null)
				CommandSent(this, new FTPMessageEventArgs(logText));
			byte[] bytes = encoding.GetBytes(command + EOL);
			try
			{
				writer.Write(bytes, 0, bytes.Length);
				writer.Flush();
			}
			catch (IOException ex)
			{
				throw new ControlChannelIOException(ex.Message);
			}
		}

		/// <summary>
		/// Reads a reply: one line "ddd text", or lines from "ddd-text" to "ddd text".
		/// </summary>
		internal FTPReply ReadReply()
		{
			string line = ReadLine();
			while (line.Length == 0)
				line = ReadLine();
			if (line.Length < 3 || !IsReplyCode(line.Substring(0, 3)))
				throw new MalformedReplyException("Invalid reply: '" + line + "'");
			string code = line.Substring(0, 3);
			ArrayList lines = new ArrayList();
			lines.Add(line);
			if (line.Length > 3 && line[3] == '-')
			{
				do
				{
					line = ReadLine();
					lines.Add(line);
				}
				while (!(line.StartsWith(code) && (line.Length == 3 || line[3] == ' ')));
			}
			string text = line.Length > 4 ? line.Substring(4) : "";
			string[] data = (string[])lines.ToArray(typeof(string));
			string message = string.Join("\n", data);
			log.Debug(message);
			if (ReplyReceived != null)
				ReplyReceived(this, new FTPMessageEventArgs(message));
			return new FTPReply(code, text, data);
		}

		private string ReadLine()
		{
			string line;
			try
			{
				line = reader.ReadLine();
			}
			catch (IOException ex)
			{
				throw new ControlChannelIOException(ex.Message);
			}
			if (line == null)
				throw new ControlChannelIOException("Unexpected null reply received");
			return line;
		}

		private static bool IsReplyCode(string code)
		{
			foreach (char c in code)
				if (!char.IsDigit(c))
					return false;
			return true;
		}

		/// <summary>
		/// Returns the reply if its code is one of those expected, else throws an
		/// <see cref="FTPException"/> carrying the reply (<see cref="FTPConnectionClosedException"/>
		/// for 421).
		/// </summary>
		public FTPReply ValidateReply(FTPReply reply, params string[] expectedReplyCodes)
		{
			string code = reply.ReplyCode;
			foreach (string expected in expectedReplyCodes)
			{
				if (strictReturnCodes ? code == expected : code[0] == expected[0])
					return reply;
			}
			if (code == "421")
				throw new FTPConnectionClosedException(reply.ReplyText, code);
			throw new FTPException(reply.ReplyText, code);
		}

		/// <summary>
		/// Sets up a data connection: PASV/EPSV and a connection to the server, or a
		/// listening socket and PORT/EPRT.
		/// </summary>
		internal FTPDataSocket CreateDataSocket(FTPConnectMode connectMode)
		{
			FTPDataSocket socket = connectMode == FTPConnectMode.ACTIVE ? CreateDataSocketActive() : CreateDataSocketPASV();
			socket.Timeout = timeout;
			return socket;
		}

		private bool UseExtensions(IPAddress address)
		{
			return forceConnectModeExtensions || (address != null && address.AddressFamily == AddressFamily.InterNetworkV6);
		}

		private IPAddress ControlRemoteAddress
		{
			get
			{
				IPEndPoint remote = controlSock.RemoteEndPoint as IPEndPoint;
				return remote != null ? remote.Address : null;
			}
		}

		private IPAddress ControlLocalAddress
		{
			get
			{
				IPEndPoint local = controlSock.LocalEndPoint as IPEndPoint;
				return local != null ? local.Address : IPAddress.Any;
			}
		}

		/// <summary>
		/// Sends PASV (or EPSV) and connects to the address and port in the reply.
		/// </summary>
		private FTPDataSocket CreateDataSocketPASV()
		{
			string host;
			int port;
			if (UseExtensions(ControlRemoteAddress))
			{
				FTPReply reply = ValidateReply(SendCommand("EPSV"), "229");
				port = ParseEpsvPort(reply.ReplyText);
				host = proxyConnector != null ? remoteHost : ControlRemoteAddress.ToString();
			}
			else
			{
				FTPReply reply = ValidateReply(SendCommand("PASV"), "227");
				int[] parts = ParsePasvReply(reply.ReplyText);
				host = parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];
				port = (parts[4] << 8) + parts[5];
				if (autoPassiveIPSubstitution)
				{
					string controlHost = proxyConnector != null ? remoteHost : ControlRemoteAddress.ToString();
					if (controlHost != host)
						log.Debug("Substituting server address " + controlHost + " for PASV address " + host);
					host = controlHost;
				}
			}
			log.Debug("Connecting passive data socket to " + host + ":" + port);
			return CreatePassiveDataSocket(host, port);
		}

		/// <summary>
		/// The six numbers of "227 Entering Passive Mode (h1,h2,h3,h4,p1,p2)".
		/// </summary>
		private static int[] ParsePasvReply(string text)
		{
			string[] fields = PasvNumbers(text).Split(',');
			if (fields.Length != 6)
				throw new MalformedReplyException("Malformed PASV reply: " + text);
			int[] parts = new int[6];
			for (int i = 0; i < 6; i++)
				parts[i] = int.Parse(fields[i]);
			return parts;
		}

		/// <summary>
		/// The first run of digits and commas in a PASV reply ("h1,h2,h3,h4,p1,p2").
		/// </summary>
		internal static string PasvNumbers(string text)
		{
			int start = 0;
			while (start < text.Length && !char.IsDigit(text[start]))
				start++;
			int end = start;
			while (end < text.Length && (char.IsDigit(text[end]) || text[end] == ','))
				end++;
			return text.Substring(start, end - start);
		}

		/// <summary>
		/// The port of "229 Entering Extended Passive Mode (|||port|)".
		/// </summary>
		private static int ParseEpsvPort(string text)
		{
			int open = text.IndexOf('(');
			int close = text.IndexOf(')', open + 1);
			if (open < 0 || close < 0)
				throw new MalformedReplyException("Malformed EPSV reply: " + text);
			string[] fields = text.Substring(open + 2, close - open - 2).Split(text[open + 1]);
			int port;
			if (fields.Length < 3 || !int.TryParse(fields[2], out port))
				throw new MalformedReplyException("Malformed EPSV reply: " + text);
			return port;
		}

		/// <summary>
		/// Creates a passive data socket connected to the address and port.
		/// </summary>
		internal virtual FTPDataSocket CreatePassiveDataSocket(string address, int port)
		{
			BaseSocket sock = new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logTag);
			ConnectPassiveDataSocket(address, port, sock);
			return new FTPPassiveDataSocket(proxyConnector, sock);
		}

		/// <summary>
		/// Connects the socket to the server's passive address and port, through the proxy if any.
		/// </summary>
		internal void ConnectPassiveDataSocket(string address, int port, BaseSocket sock)
		{
			Connect(sock, address, port);
		}

		/// <summary>
		/// Listens on a port of the active range (or one the system picks) and sends
		/// PORT (or EPRT) with it.
		/// </summary>
		private FTPDataSocket CreateDataSocketActive()
		{
			FTPDataSocket socket = null;
			if (activePortRange.UseOSAssignment || proxyConnector != null)
			{
				socket = CreateActiveDataSocket(0);
			}
			else
			{
				int low = activePortRange.LowPort;
				int high = Math.Max(low, activePortRange.HighPort);
				int port = low + random.Next(high - low + 1);
				for (int tries = 0; socket == null; tries++)
				{
					try
					{
						socket = CreateActiveDataSocket(port);
					}
					catch (SocketException ex)
					{
						if (tries >= MaxActivePortTries || ex.SocketErrorCode != SocketError.AddressAlreadyInUse)
							throw;
						log.Debug("Port " + port + " in use - trying the next");
						port = port >= high ? low : port + 1;
					}
				}
			}
			SetDataPort(socket);
			return socket;
		}

		/// <summary>
		/// Creates an active data socket listening on the port (0: the system picks).
		/// </summary>
		internal virtual FTPDataSocket CreateActiveDataSocket(int port)
		{
			BaseSocket sock = new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logTag);
			ListenOnActivePort(port, sock);
			return new FTPActiveDataSocket(proxyConnector, sock);
		}

		/// <summary>
		/// Makes the socket listen on the port of the control connection's local address
		/// (or asks the proxy to listen).
		/// </summary>
		internal void ListenOnActivePort(int port, BaseSocket sock)
		{
			if (proxyConnector != null)
			{
				proxyConnector.Listen(sock, ControlRemoteAddress);
				return;
			}
			try
			{
				sock.Bind(new IPEndPoint(ControlLocalAddress, port));
				sock.Listen(5);
			}
			catch (SocketException)
			{
				sock.Close();
				throw;
			}
		}

		/// <summary>
		/// Tells the server where to connect: PORT h1,h2,h3,h4,p1,p2, or EPRT |af|addr|port|.
		/// </summary>
		private void SetDataPort(FTPDataSocket socket)
		{
			IPAddress address;
			int port;
			if (proxyConnector != null)
			{
				address = Resolver.GetHostIpAddress(proxyConnector.GetProxyHost());
				port = proxyConnector.GetProxyPort();
			}
			else
			{
				IPEndPoint local = (IPEndPoint)socket.sock.LocalEndPoint;
				address = activeIPAddress != null ? activeIPAddress : local.Address;
				port = local.Port;
			}
			if (UseExtensions(address))
			{
				string family = address.AddressFamily == AddressFamily.InterNetworkV6 ? "2" : "1";
				ValidateReply(SendCommand("EPRT |" + family + "|" + address + "|" + port + "|"), "200");
			}
			else
			{
				byte[] bytes = address.GetAddressBytes();
				string command = "PORT " + bytes[0] + "," + bytes[1] + "," + bytes[2] + "," + bytes[3] + ","
					+ (port >> 8) + "," + (port & 0xFF);
				ValidateReply(SendCommand(command), "200", "250");
			}
		}
	}
}
