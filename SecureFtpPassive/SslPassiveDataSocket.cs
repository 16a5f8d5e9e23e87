/*
 * Wraps a passive FTP data connection so that SSL is negotiated lazily and closed down in a
 * controlled way. The constructor receives the protocol chosen by the control socket, which is
 * None when the control channel was not secured. It also reads the compatibility flags to decide
 * whether Close sends an SSL shutdown and whether it waits for that shutdown to finish. The first
 * GetStream call performs the handshake on the underlying SslSocket, and every later call returns
 * the same socket's stream.
 */
using System;
using System.IO;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp;
using SecureSockets;
using ProxyConnectors;
using EnterpriseDT.Mentalis.Security.Ssl;
using EnterpriseDT.Net.Ftp.Ssl;

namespace SecureFtpPassive
{
    internal class SslPassiveDataSocket : FTPPassiveDataSocket
    {
        /// <summary>
        /// None leaves the channel plain; any other value is negotiated on the first GetStream
        /// call.
        /// </summary>
        private EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol protocol = 
            EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None;

        // whether or not to send SSL shutdowns
		private bool shutdown = true;
		// whether or not to wait on SSL shutdown
		private bool waitOnShutdown = true;
		private bool didHandshake = false;

	    private Logger log = Logger.GetLogger("SSLFTPPassiveDataSocket");
        private SecureFTPCompatibilityFlags flags = SecureFTPCompatibilityFlags.Standard;

        internal SslPassiveDataSocket(
            EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol protocol, 
            ProxyConnector connector, 
            EnterpriseDT.Net.BaseSocket socket,
		    SecureFTPCompatibilityFlags flags) : base (connector, socket)
        {
            this.protocol = protocol;
            this.flags = flags;
            // A set flag disables the behaviour: with SSLDisableDataClosure set, shutdown is false
            // and Close skips the SSL shutdown.
            this.shutdown = ((flags & SecureFTPCompatibilityFlags.SSLDisableDataClosure) == 0);
            // This only matters when shutdown is true, because it decides whether Close blocks in
            // EndShutdownSSL.
            this.waitOnShutdown = ((flags & SecureFTPCompatibilityFlags.SSLDisableDataWaitOnClose) == 0);
		
		    this.didHandshake = false;

            if (log.DebugEnabled)
                log.Debug("Created passive data-socket: Protocol={0}, CompatibilityFlags={1}, UseSSLClosure={2}, WaitOnClose={3}",
                    protocol, flags, shutdown, waitOnShutdown);
        }

        [System.Runtime.CompilerServices.SpecialName]
        private SecureSocket GetSecureSocket()
        {
            // The cast requires the wrapped socket to be an SslSocket, as the control socket
            // creates; any other type throws InvalidCastException.
            return ((SslSocket) sock).SecureSocket;
        }

		/// <summary>
		/// Returns the stream for this socket.
		/// </summary>
		/// <returns>see summary</returns>
		/// <exception cref="IOException">In the event of an error reading the output stream.</exception>
		[System.Runtime.CompilerServices.SpecialName]
		internal override Stream GetStream()
        {
            // didHandshake limits negotiation to one run, so later calls return the already
            // negotiated stream.
            if (protocol != EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None && !didHandshake)
            {
                log.Debug("Beginning " + protocol.ToString() + " handshake on passive data-channel");
                GetSecureSocket().ChangeSecurityProtocol(protocol);
                didHandshake = true;
                log.Debug("Handshake complete");
            }
            
            // For protocol None this is the plain stream with no handshake attempted.
            return sock.GetStream();
        }

        internal override bool Poll(int microseconds, System.Net.Sockets.SelectMode mode)
        {
            // Reports ready for any wait time and mode.
            return true;
        }

        internal override int Available
        {
            get { return GetSecureSocket().Available; }
        }

        /// <summary>
        /// Closes the socket and/or stream for this socket connection. Use of this method may
		/// result in output to the output stream being lost due to buffering.
        /// </summary>
        /// <exception cref="IOException">In the event of an I/O error closing the various
		/// sockets and streams.</exception>
        internal override void Close()
        {
            // For an unconnected socket nothing is shut down or closed; only a debug line is
            // written.
            if (this.GetSecureSocket().Connected)
            {
                log.Debug("Closing passive data-channel.");
                if (shutdown)
                {
                    // The SSL shutdown is sent only when the active protocol is non-zero.
                    if (this.GetSecureSocket().GetActiveProtocol() != 0)
                    {
                        log.Debug("Starting BeginShutdownSSL on passive data socket");
                        // No callback or state is passed, because the result handle is used only
                        // by the wait below.
                        System.IAsyncResult iar = this.GetSecureSocket().BeginShutdownSSL(null, null);
                        if (waitOnShutdown)
                        {
                            this.GetSecureSocket().EndShutdownSSL(iar);
                            log.Debug("Completed EndShutdownSSL on passive data socket complete");
                        }
                        else
                        {
                            log.Debug("Not waiting for EndShutdownSSL");
                        }
                    }
                }

                log.Debug("Closing passive data-channel explicitly");
                // The socket is closed whether or not an SSL shutdown was sent or awaited.
                this.GetSecureSocket().Close();
                log.Debug("Passive data-channel closed");
            }
            else
            {
                log.Debug("Attempt to close unconnected passive data-channel.");
            }
        }
    }
}
