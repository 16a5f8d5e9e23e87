using System;

using System.Net;
using System.Net.Sockets;
using System.IO;

using EnterpriseDT.Net;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssl;
using EnterpriseDT.Mentalis.Security.Ssl;
using SslConfiguration;

namespace SecureSockets
{
	/// <summary>
	/// Extends EnterpriseDT.Net.BaseSocket to add SSL capability
	/// </summary>
	internal class SslSocket : BaseSocket
    {
        protected SecureSocket InnerSocket;

        protected ConnectionInfo secureProtocolFlags;

        // Compatibility flags
        protected SecureFTPCompatibilityFlags CompatibilityFlags;

        protected static Logger Log = Logger.GetLogger("SSLFTPSocket");

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="secureProtocolFlags">Security settings for the socket</param>
		/// <param name="compatibilityFlags">Any compatibility flags that are required</param>
        public SslSocket(AddressFamily af, SocketType st, ProtocolType pt, 
		    ConnectionInfo secureProtocolFlags, 
		    SecureFTPCompatibilityFlags compatibilityFlags,
		    ILogTag logTag) : base(af, st, pt, logTag)
		{ 
		    this.secureProtocolFlags = secureProtocolFlags;
		    this.CompatibilityFlags = compatibilityFlags;

            InnerSocket = new SecureSocket(af, st, pt, secureProtocolFlags, logTag);
		}

		protected SslSocket(SecureSocket baseSocket)
		{
		    this.InnerSocket = baseSocket;
		}

		/**
		 * @see EnterpriseDT.Net.BaseSocket#accept(int)
		 */
		public override BaseSocket Accept(int timeoutSecs) 
		{
		    if (timeoutSecs == 0)
                timeoutSecs = -1;
			bool readyRead = InnerSocket.Poll(timeoutSecs*1000000, SelectMode.SelectRead);

		    if (InnerSocket == null)
		        throw new IOException("Failed to accept connection");

			if (!readyRead) {
			    InnerSocket.Close();
				throw new IOException("Failed to accept connection " +
					"within timeout period (" + timeoutSecs + ")");
			}
			return new SslSocket(InnerSocket.Accept());
		}

        #region [Begin][End]Accept

        public override IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            return InnerSocket.BeginAccept(callback, state);
        }

        public override BaseSocket EndAccept(IAsyncResult asyncResult)
        {
		    return new SslSocket(InnerSocket.EndAccept(asyncResult));
        }

        #endregion

        public override void Bind(EndPoint localEP)
		{
			InnerSocket.Bind(localEP);
		}

        public void ResetSecureState()
        {
            InnerSocket.ResetSecureState();
        }

		public override bool Poll(int microseconds, SelectMode mode) 
		{
			return true;
		}

		/// <summary>
		/// Overrides BaseSocket.available
		/// </summary>
        public override int Available
        {
            get
            {
                return InnerSocket.Available;
            }
        }

        public override void Shutdown(SocketShutdown how)
        {
            InnerSocket.Shutdown(how);
        }

		public override void Close() 
		{
		    SecureSocket s = InnerSocket;
		    this.InnerSocket = null;
		    s.Close();
		}

		public override bool Connected 
		{
			get 
			{
			    return (InnerSocket != null && InnerSocket.Connected);
			}
		}

		public override void Connect(EndPoint remoteEP) 
		{
			Log.Info("Connecting to {0}", remoteEP.ToString());

			// create the socket if not already done so
			if (InnerSocket == null)
                InnerSocket = new SecureSocket(addressFamily, socketType, protocolType, 
                    secureProtocolFlags, logTag);

			InnerSocket.Connect(remoteEP);
		}

		/**
		 * @see EnterpriseDT.Net.BaseSocket#connect(SocketAddress remoteEP, int timeout);
		 */
        public override void Connect(EndPoint remoteEP, int timeout) 
		{
			Log.Info("Connecting to {0} with timeout {1} ms", remoteEP.ToString(), timeout);

            // create the socket if not already done so
            if (InnerSocket == null)
                InnerSocket = new SecureSocket(addressFamily, socketType, protocolType, 
                    secureProtocolFlags, logTag);

            if (timeout == 0)
                timeout = -1;

            IAsyncResult iar = InnerSocket.BeginConnect(remoteEP, null, null);

            bool timedOut = !iar.AsyncWaitHandle.WaitOne(timeout, false);
            
            if (InnerSocket == null) {
                string errMsg =
                    string.Format("Failed to connect to {0}: socket has been closed", remoteEP.ToString());
                Log.Error(errMsg);
                throw new IOException(errMsg);
            }

            if (!timedOut) {
                this.InnerSocket.EndConnect(iar);
                Log.Debug("Successfully connected to {0}", remoteEP.ToString());
            }
            else {
                // timed out, so close the transport Socket (important to call close on
                // the base socket for SSL, as this is overridden to shutdown the SSL 
                // stream).
                this.InnerSocket.Close();

                string errMsg = 
                    string.Format("Failed to connect to {0} within timeout {1} ms", remoteEP.ToString(), timeout);
                Log.Error(errMsg);
                throw new IOException(errMsg);
            }
		}

		/// <summary>
		/// Overrides BaseSocket.listen
		/// </summary>
		/// <param name="backlog"></param>
        public override void Listen(int backlog)
        {
            InnerSocket.Listen(backlog);
        }

		/// <summary>
		/// Returns a stream 
		/// </summary>
		/// <returns></returns>
        public override Stream GetStream()
        {
			return new SslNetworkStream(InnerSocket, CompatibilityFlags, true);
		}

		/// <summary>
		/// This stream shutsdown the socket if shutdownSocket is true
		/// </summary>
		/// <returns></returns>
        public override Stream GetStream(bool shutdownSocket)
      	{
      		return new SslNetworkStream(InnerSocket, CompatibilityFlags, shutdownSocket);
      	}

        public override int Receive(Byte[] buf)
        {
            return InnerSocket.Receive(buf);
        }

        public override IAsyncResult BeginReceive(byte[] buffer, int offset, int size, 
            SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            return InnerSocket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
        }

        public override int EndReceive(IAsyncResult asyncResult)
        {
            return InnerSocket.EndReceive(asyncResult);
        }

        public override int Send(Byte[] buf)
        {
            return InnerSocket.Send(buf);
        }

        public override int Send(Byte[] buf, int ofs, int size, SocketFlags socketFlags)
        {
            return InnerSocket.Send(buf, ofs, size, socketFlags);
        }

		/// <summary>
		/// Sets socket options
		/// </summary>
        public override void SetSocketOption(SocketOptionLevel level, SocketOptionName optname,
            int optval)
	    {
            InnerSocket.SetSocketOption(level, optname, optval);

            if (level == SocketOptionLevel.Socket && 
                (optname == SocketOptionName.SendTimeout || optname == SocketOptionName.ReceiveTimeout))
                InnerSocket.Timeout = optval;
	    }

        public override EndPoint LocalEndPoint
        {
            get
            {
                return InnerSocket.LocalEndPoint;
            }
        }

        public override EndPoint RemoteEndPoint
        {
            get
            {
                return InnerSocket.RemoteEndPoint;
            }
        }

        public SecureSocket SecureSocket
        {
            get
            {
                return InnerSocket;
            }
        }
    }
}
