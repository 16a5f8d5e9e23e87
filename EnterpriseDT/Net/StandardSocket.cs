namespace EnterpriseDT.Net
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using EnterpriseDT.Util.Debug;

	/// <summary>
	/// A plain TCP <see cref="BaseSocket"/> over a <see cref="Socket"/>.
	/// </summary>
	public class StandardSocket : BaseSocket
	{
		private Socket socket;

		public StandardSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, ILogTag logTag)
			: base(addressFamily, socketType, protocolType, logTag)
		{
			socket = new Socket(addressFamily, socketType, protocolType);
		}

		/// <summary>
		/// The socket itself, for a protocol layer that reads and writes it directly (SSH)
		/// </summary>
		internal Socket Socket
		{
			get { return socket; }
		}

		/// <summary>
		/// Wraps a socket returned by Accept. Family, type and protocol are copied from that socket
		/// so the base fields match it.
		/// </summary>
		private StandardSocket(Socket socket)
		{
			this.socket = socket;
			this.addressFamily = socket.AddressFamily;
			this.socketType = socket.SocketType;
			this.protocolType = socket.ProtocolType;
		}

		public override BaseSocket Accept(int timeoutSecs)
		{
			// Poll takes microseconds, so 30 s becomes 30,000,000. The int product only fits for
			// timeoutSecs up to 2147. Zero or less skips the wait and Accept blocks.
			if (timeoutSecs > 0 && !socket.Poll(timeoutSecs * 1000000, SelectMode.SelectRead))
				throw new IOException("Failed to accept connection within timeout period (" + timeoutSecs + ")");
			return new StandardSocket(socket.Accept());
		}

		public override IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			return socket.BeginAccept(callback, state);
		}

		public override BaseSocket EndAccept(IAsyncResult asyncResult)
		{
			return new StandardSocket(socket.EndAccept(asyncResult));
		}

		public override void Bind(EndPoint localEP)
		{
			socket.Bind(localEP);
		}

		public override void Listen(int backlog)
		{
			socket.Listen(backlog);
		}

		public override void Connect(EndPoint remoteEP)
		{
			socket.Connect(remoteEP);
		}

		public override void Connect(EndPoint remoteEP, int timeout)
		{
			// Here the timeout is in milliseconds. Zero or less means a blocking connect with no
			// limit.
			if (timeout <= 0)
			{
				socket.Connect(remoteEP);
				return;
			}
			IAsyncResult result = socket.BeginConnect(remoteEP, null, null);
			if (!result.AsyncWaitHandle.WaitOne(timeout, false))
			{
				// Closing abandons the pending connect, so this instance cannot be used again
				// after a timeout.
				socket.Close();
				throw new IOException("Failed to connect to " + remoteEP + " within timeout " + timeout + " ms");
			}
			// EndConnect rethrows any error the asynchronous connect hit.
			socket.EndConnect(result);
		}

		public override bool Poll(int microseconds, SelectMode mode)
		{
			return socket.Poll(microseconds, mode);
		}

		public override int Available
		{
			get { return socket.Available; }
		}

		public override bool Connected
		{
			get { return socket.Connected; }
		}

		public override void Shutdown(SocketShutdown how)
		{
			socket.Shutdown(how);
		}

		public override void Close()
		{
			socket.Close();
		}

		public override Stream GetStream()
		{
			// The stream owns the socket here, so closing the stream closes the socket.
			return new NetworkStream(socket, true);
		}

		public override Stream GetStream(bool shutdownSocket)
		{
			return new NetworkStream(socket, shutdownSocket);
		}

		public override int Receive(byte[] buf)
		{
			return socket.Receive(buf);
		}

		public override IAsyncResult BeginReceive(byte[] buffer, int offset, int size,
			SocketFlags socketFlags, AsyncCallback callback, object state)
		{
			return socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
		}

		public override int EndReceive(IAsyncResult asyncResult)
		{
			return socket.EndReceive(asyncResult);
		}

		public override int Send(byte[] buf)
		{
			return socket.Send(buf);
		}

		public override int Send(byte[] buf, int offset, int size, SocketFlags socketFlags)
		{
			return socket.Send(buf, offset, size, socketFlags);
		}

		public override void SetSocketOption(SocketOptionLevel level, SocketOptionName optname, int optval)
		{
			socket.SetSocketOption(level, optname, optval);
		}

		public override EndPoint LocalEndPoint
		{
			get { return socket.LocalEndPoint; }
		}

		public override EndPoint RemoteEndPoint
		{
			get { return socket.RemoteEndPoint; }
		}
	}
}
