using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Org.BouncyCastle.Tls;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Mentalis.Security.Ssl.Shared;
using Async;
using CertificateWrappers;
using HandshakeRecords;
using SslConfiguration;
using Tls.Sockets;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// A socket that talks plaintext until its security protocol is changed, then TLS through a
	/// SocketController, and plaintext again once the secure state is reset.
	/// </summary>
	internal class SecureSocket
	{
		private static Logger log = Logger.GetLogger("SecureSocket");

		private Socket socket;
		private ConnectionInfo options;
		private ILogTag logTag;
		private SocketController controller;
		private ConnectionCallbacks remoteCertificate;
		private int timeout = 0;
		private bool handshakeComplete = false;
		private ManualResetEvent handshakeDone;
		private Exception handshakeError;

		/// <summary>
		/// Creates the socket; options says which protocol a later handshake uses.
		/// </summary>
		public SecureSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType,
			ConnectionInfo options, ILogTag logTag)
			: this(new Socket(addressFamily, socketType, protocolType), options, logTag)
		{
		}

		private SecureSocket(Socket socket, ConnectionInfo options, ILogTag logTag)
		{
			this.socket = socket;
			this.options = options;
			this.logTag = logTag;
		}

		public void Connect(EndPoint remoteEP)
		{
			socket.Connect(remoteEP);
		}

		public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
		{
			return socket.BeginConnect(remoteEP, callback, state);
		}

		public void EndConnect(IAsyncResult asyncResult)
		{
			socket.EndConnect(asyncResult);
		}

		public void Bind(EndPoint localEP)
		{
			socket.Bind(localEP);
		}

		public void Listen(int backlog)
		{
			socket.Listen(backlog);
		}

		/// <summary>
		/// Accepts a connection, plaintext until its protocol is changed.
		/// </summary>
		public SecureSocket Accept()
		{
			return new SecureSocket(socket.Accept(), (ConnectionInfo) options.Clone(), logTag);
		}

		public IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			return socket.BeginAccept(callback, state);
		}

		public SecureSocket EndAccept(IAsyncResult asyncResult)
		{
			return new SecureSocket(socket.EndAccept(asyncResult), (ConnectionInfo) options.Clone(), logTag);
		}

		/// <summary>
		/// Starts a handshake with a copy of the given settings (a shared ConnectionInfo is not
		/// changed by this socket's close) and blocks until it completes. Protocol None resets the
		/// secure state instead.
		/// </summary>
		public void ChangeSecurityProtocol(ConnectionInfo info)
		{
			ConnectionInfo newOptions = (ConnectionInfo) info.Clone();
			if (newOptions.Protocol == SecureProtocol.None)
			{
				ResetSecureState();
				return;
			}
			if (controller != null)
				throw new SecureSocketException("The connection is already secure");
			options = newOptions;
			handshakeComplete = false;
			handshakeError = null;
			handshakeDone = new ManualResetEvent(false);
			options.SetHandshakeState(new HandshakeState(OnHandshakeDone));
			controller = new SocketController(this, socket, options);
			if (timeout > 0)
				controller.Timeout = timeout;
			log.Debug("Starting {0} handshake", options.Protocol);
			controller.Start();
			if (!handshakeDone.WaitOne(timeout > 0 ? timeout : -1, false))
			{
				Close();
				throw new IOException("Timed out in the TLS handshake");
			}
			if (handshakeError != null)
			{
				log.Debug("Handshake failed: " + handshakeError.Message);
				// failures inside BouncyCastle's handshake come wrapped in a TlsFatalAlert
				for (Exception e = handshakeError; e != null; e = e.InnerException)
				{
					if (e is SslException)
						throw e;
				}
				throw new SslException(handshakeError, Shared.AlertDescription.InternalError,
					"The TLS handshake failed: " + handshakeError.Message);
			}
			log.Debug("Handshake complete ({0})", GetActiveProtocol());
		}

		/// <summary>
		/// Starts a handshake with the given protocol and this socket's other settings.
		/// </summary>
		public void ChangeSecurityProtocol(SecureProtocol protocol)
		{
			ConnectionInfo info = (ConnectionInfo) options.Clone();
			info.Protocol = protocol;
			ChangeSecurityProtocol(info);
		}

		private void OnHandshakeDone(bool ok, Exception e)
		{
			lock (handshakeDone)
			{
				if (handshakeComplete || handshakeError != null)
					return;
				if (ok)
					handshakeComplete = true;
				else
					handshakeError = e ?? new SecureSocketException("The TLS handshake failed");
				handshakeDone.Set();
			}
		}

		/// <summary>
		/// Sends the SSL shutdown (close_notify) and, if waitForPeer, waits for the peer's,
		/// leaving the TCP connection open (CCC).
		/// </summary>
		public void ShutdownSsl(bool waitForPeer)
		{
			if (controller == null)
				return;
			controller.SetShuttingDownSSL(waitForPeer);
			controller.EndShutdownSSL(controller.BeginShutdownSSL(null, null));
			if (waitForPeer)
			{
				byte[] buffer = new byte[1024];
				while (Receive(buffer) > 0)
				{
				}
				log.Debug("Received the peer's SSL shutdown");
			}
		}

		/// <summary>
		/// Drops the secure session; the socket talks plaintext from here on.
		/// </summary>
		public void ResetSecureState()
		{
			controller = null;
			handshakeComplete = false;
			options = (ConnectionInfo) options.Clone();
			options.Protocol = SecureProtocol.None;
		}

		/// <summary>
		/// The server's certificate from the last handshake (null if none)
		/// </summary>
		public ConnectionCallbacks GetRemoteCertificate()
		{
			if (controller != null && controller.ConnectionCallbacks() != null)
				remoteCertificate = controller.ConnectionCallbacks();
			return remoteCertificate;
		}

		/// <summary>
		/// The protocol version in use (None when plaintext)
		/// </summary>
		public SecureProtocol GetActiveProtocol()
		{
			if (controller == null || !handshakeComplete)
				return SecureProtocol.None;
			ProtocolVersion version = controller.NegotiatedVersion();
			if (version == null)
				return SecureProtocol.None;
			if (version.Equals(ProtocolVersion.TLSv13))
				return SecureProtocol.Tls13;
			if (version.Equals(ProtocolVersion.TLSv12))
				return SecureProtocol.Tls12;
			if (version.Equals(ProtocolVersion.TLSv11))
				return SecureProtocol.Tls11;
			return SecureProtocol.Tls1;
		}

		/// <summary>
		/// Whether the handshake has completed
		/// </summary>
		public bool IsHandshakeComplete()
		{
			return handshakeComplete;
		}

		public ILogTag GetLogTag()
		{
			return logTag;
		}

		/// <summary>
		/// Receives from the TCP socket itself (the controller's receive loop)
		/// </summary>
		public IAsyncResult BeginRawReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags,
			AsyncCallback callback, object state)
		{
			return socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
		}

		/// <summary>
		/// Sends on the TCP socket itself (the controller's records)
		/// </summary>
		public IAsyncResult BeginRawSend(byte[] buffer, int offset, int size, SocketFlags socketFlags,
			AsyncCallback callback, object state)
		{
			return socket.BeginSend(buffer, offset, size, socketFlags, callback, state);
		}

		public int Send(byte[] buffer)
		{
			return Send(buffer, 0, buffer.Length, SocketFlags.None);
		}

		public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			SocketController c = controller;
			if (c == null)
				return socket.Send(buffer, offset, size, socketFlags);
			SendItem item;
			try
			{
				item = (SendItem) c.EndSend(c.BeginSend(buffer, offset, size, null, null));
			}
			catch (ObjectDisposedException e)
			{
				throw new IOException("The connection has been closed", e);
			}
			if (item.AsyncResult.GetAsyncException() != null)
				throw new IOException("Failed to send: " + item.AsyncResult.GetAsyncException().Message,
					item.AsyncResult.GetAsyncException());
			return size;
		}

		public int Receive(byte[] buffer)
		{
			return Receive(buffer, 0, buffer.Length, SocketFlags.None);
		}

		public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			SocketController c = controller;
			if (c == null)
				return socket.Receive(buffer, offset, size, socketFlags);
			return c.EndReceive(c.BeginReceive(buffer, offset, size, null, null));
		}

		public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags,
			AsyncCallback callback, object state)
		{
			SocketController c = controller;
			if (c == null)
				return socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
			return c.BeginReceive(buffer, offset, size, callback, state);
		}

		public int EndReceive(IAsyncResult asyncResult)
		{
			if (asyncResult is SslAsyncResult)
				return controller.EndReceive(asyncResult);
			return socket.EndReceive(asyncResult);
		}

		public IAsyncResult BeginShutdownSSL(AsyncCallback callback, object state)
		{
			return controller.BeginShutdownSSL(callback, state);
		}

		public void EndShutdownSSL(IAsyncResult asyncResult)
		{
			controller.EndShutdownSSL(asyncResult);
		}

		public bool Poll(int microSeconds, SelectMode mode)
		{
			SocketController c = controller;
			if (c != null && mode == SelectMode.SelectRead && c.BufferedCount() > 0)
				return true;
			return socket.Poll(microSeconds, mode);
		}

		public int Available
		{
			get
			{
				SocketController c = controller;
				return c == null ? socket.Available : c.BufferedCount();
			}
		}

		/// <summary>
		/// A secure socket sends its close_notify before the sending side is shut down.
		/// </summary>
		public void Shutdown(SocketShutdown how)
		{
			SocketController c = controller;
			if (c != null && how != SocketShutdown.Receive)
				c.EndClose(c.BeginClose(null, null));
			else
				socket.Shutdown(how);
		}

		/// <summary>
		/// Closes the connection, with a close_notify first if it is secure.
		/// </summary>
		public void Close()
		{
			SocketController c = controller;
			if (c == null)
			{
				socket.Close();
				return;
			}
			try
			{
				c.EndClose(c.BeginClose(null, null));
			}
			catch (Exception e)
			{
				log.Debug("Failed to send the SSL closure: " + e.Message);
			}
			c.Dispose();
			socket.Close();
		}

		public bool Connected
		{
			get
			{
				return socket.Connected;
			}
		}

		public EndPoint LocalEndPoint
		{
			get
			{
				return socket.LocalEndPoint;
			}
		}

		public EndPoint RemoteEndPoint
		{
			get
			{
				return socket.RemoteEndPoint;
			}
		}

		public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value)
		{
			socket.SetSocketOption(level, name, value);
		}

		/// <summary>
		/// Timeout in milliseconds of the handshake and of secure reads and sends (0: none)
		/// </summary>
		public int Timeout
		{
			get
			{
				return timeout;
			}
			set
			{
				timeout = value;
				if (controller != null)
					controller.Timeout = value;
			}
		}
	}
}
