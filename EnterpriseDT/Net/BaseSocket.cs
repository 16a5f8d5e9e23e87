namespace EnterpriseDT.Net
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using EnterpriseDT.Util.Debug;

	/// <summary>
	/// A socket the FTP control and data connections are made over: a plain TCP
	/// socket (<see cref="StandardSocket"/>) or a TLS one.
	/// </summary>
	public abstract class BaseSocket
	{
		protected AddressFamily addressFamily;
		protected SocketType socketType;
		protected ProtocolType protocolType;
		protected ILogTag logTag;

		protected BaseSocket()
		{
		}

		protected BaseSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, ILogTag logTag)
		{
			this.addressFamily = addressFamily;
			this.socketType = socketType;
			this.protocolType = protocolType;
			this.logTag = logTag;
		}

		/// <summary>Accept a connection within the timeout (seconds; 0 waits for ever)</summary>
		public abstract BaseSocket Accept(int timeoutSecs);

		public abstract IAsyncResult BeginAccept(AsyncCallback callback, object state);

		public abstract BaseSocket EndAccept(IAsyncResult asyncResult);

		public abstract void Bind(EndPoint localEP);

		public abstract void Listen(int backlog);

		public abstract void Connect(EndPoint remoteEP);

		/// <summary>Connect within the timeout (milliseconds; 0 waits for ever)</summary>
		public abstract void Connect(EndPoint remoteEP, int timeout);

		public abstract bool Poll(int microseconds, SelectMode mode);

		public abstract int Available { get; }

		public abstract bool Connected { get; }

		public abstract void Shutdown(SocketShutdown how);

		public abstract void Close();

		public abstract Stream GetStream();

		/// <summary>A stream over the socket that shuts the socket down when closed, if asked to</summary>
		public abstract Stream GetStream(bool shutdownSocket);

		public abstract int Receive(byte[] buf);

		public abstract IAsyncResult BeginReceive(byte[] buffer, int offset, int size,
			SocketFlags socketFlags, AsyncCallback callback, object state);

		public abstract int EndReceive(IAsyncResult asyncResult);

		public abstract int Send(byte[] buf);

		public abstract int Send(byte[] buf, int offset, int size, SocketFlags socketFlags);

		public abstract void SetSocketOption(SocketOptionLevel level, SocketOptionName optname, int optval);

		/// <summary>Sets the timeout (milliseconds; 0 means none) of the socket's reads and writes</summary>
		public void SetTimeout(int timeout)
		{
			SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
			SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
		}

		public abstract EndPoint LocalEndPoint { get; }

		public abstract EndPoint RemoteEndPoint { get; }
	}
}
