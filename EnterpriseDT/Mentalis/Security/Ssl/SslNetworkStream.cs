using System;
using System.IO;
using System.Net.Sockets;
using EnterpriseDT.Net.Ftp.Ssl;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// A stream over a SecureSocket; closing it closes the socket if shutdownSocket, with an
	/// SSL closure first unless the compatibility flags turn it off.
	/// </summary>
	internal class SslNetworkStream : Stream
	{
		private SecureSocket socket;
		private SecureFTPCompatibilityFlags flags;
		private bool shutdownSocket;
		private bool closed = false;

		public SslNetworkStream(SecureSocket socket, SecureFTPCompatibilityFlags flags, bool shutdownSocket)
		{
			this.socket = socket;
			this.flags = flags;
			this.shutdownSocket = shutdownSocket;
		}

		public override bool CanRead
		{
			get { return !closed; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return !closed; }
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (closed)
				throw new ObjectDisposedException(GetType().FullName);
			return socket.Receive(buffer, offset, count, SocketFlags.None);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (closed)
				throw new ObjectDisposedException(GetType().FullName);
			socket.Send(buffer, offset, count, SocketFlags.None);
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && !closed)
			{
				closed = true;
				if (shutdownSocket && socket.Connected)
				{
					if ((flags & SecureFTPCompatibilityFlags.SSLDisableDataClosure) == 0 &&
						socket.GetActiveProtocol() != SecureProtocol.None)
					{
						// When waiting, the peer's closure is read before the socket closes: closing with
						// its bytes unread resets the connection, and the peer can lose the last data
						if ((flags & SecureFTPCompatibilityFlags.SSLDisableDataWaitOnClose) == 0)
							socket.ShutdownSsl(true);
						else
							socket.BeginShutdownSSL(null, null);
					}
					socket.Close();
				}
			}
			base.Dispose(disposing);
		}
	}
}
