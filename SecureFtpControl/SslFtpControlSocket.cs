using System;
using System.Text;
using System.Net.Sockets;
using System.IO;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Socks;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Net.Ftp;

using EnterpriseDT.Net.Ftp.Ssl;
using SecureSockets;
using SecureFtpPassive;
using EnterpriseDT.Mentalis.Security.Ssl;
using SslConfiguration;
using CertificateWrappers;

namespace SecureFtpControl
{
    internal class SslFtpControlSocket : ControlSocketBase
    {
        private bool doSSL = false; // should we do SSL yet or not
        private bool done = false; // have we done the handshake yet
        private bool controlSecured = false; // was the control connection secured on connect


        private Logger log = Logger.GetLogger("SSLFTPControlSocket");
        private bool waitOnShutdownSSL = true;

        private SecureFTPCompatibilityFlags sslFlags;
        private ConnectionInfo secureProtocolFlags;

        /// <summary>
        /// Constructor. This constructor assumes that the new object is to be
        /// used to open the command connection.
        /// </summary>
        /// <param name="actv">True if SSL is to be negotiated as soon as the control
        /// connection is made</param>
        /// <param name="ctx">Socks context in use (null if socks not in use)</param>
        /// <param name="pps">PPS to use if proxying (null otherwise)</param>
        /// <param name="secureProtocolFlags">Preferred SSL protocol</param>
        /// <param name="host">Host to connect to</param>
        /// <param name="port">Port to connect to</param>
        /// <param name="timeout">Connect timeout</param>
        /// <param name="flags">Compatibility flags</param>
        /// <param name="enc">Encoding to use for commands</param>
        /// <param name="logTag">Log tag</param>
        internal SslFtpControlSocket(bool actv, SocksContext ctx, ProxySettings pps,
                                     ConnectionInfo secureProtocolFlags,
                                     String host, int port, int timeout,
                                     SecureFTPCompatibilityFlags flags,
                                     Encoding enc,
                                     ILogTag logTag) :
            base(logTag)
        {
            this.doSSL = actv;
            this.secureProtocolFlags = secureProtocolFlags;
            this.sslFlags = flags;

            // decide whether or not to wait on SSL shutdown
            this.waitOnShutdownSSL = ((flags &
                SecureFTPCompatibilityFlags.SSLDisableControlWaitOnShutdownSSL) == 0);
            log.Debug("waitOnShutdownSSL=" + waitOnShutdownSSL);

            Initialize(new SslSocket(AddressFamily.InterNetwork,
                                                        SocketType.Stream,
                                                        ProtocolType.Tcp, 
                                                        new ConnectionInfo(EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None),
                                                        flags, logTag), // open up with no security
                                                        ctx, pps, host, port, timeout
                                                        , enc
            );
        }

        /**
		 * Called just after a connection is made to the control port
         * @param s the connection
         * @param host the host we have connected to
         * @param port the port we have connected to
         */
        internal override void OnControlPortConnected(EnterpriseDT.Net.BaseSocket s, string host, int port)
        {
            base.OnControlPortConnected(s, host, port);
            if (port == controlPort && doSSL)
            {
                PerformHandshake(s);
                this.controlSecured = true;
            }
        }

        /**
		 * To be called when changing to SSL
         */
        public void StartControlHandshake()
        {
            PerformHandshake(controlSock);
        }

        /// <summary>
        /// Executes the SSL handshake on the specified socket
        /// </summary>
        /// <param name="s"></param>
        public void PerformHandshake(EnterpriseDT.Net.BaseSocket s)
        {
            try
            {
                if (log.DebugEnabled)
                    log.Debug("Beginning " + secureProtocolFlags.Protocol.ToString() + " handshake.");

                ((SslSocket) s).SecureSocket.ChangeSecurityProtocol(
                    secureProtocolFlags);

                if (log.DebugEnabled)
                    log.Debug(secureProtocolFlags.Protocol.ToString() + " handshake complete.");

                done = true;
            }
            catch (EnterpriseDT.Mentalis.Security.Ssl.Shared.SslHandshakeException e)
            {
                ConnectionCallbacks [] certchain = e.CertificateChain.GetChainCertificates();
                EnterpriseDT.Net.Ftp.Ssl.SSLFTPCertificate [] certificateChain = 
                    new EnterpriseDT.Net.Ftp.Ssl.SSLFTPCertificate[certchain.Length];
                for (int i = 0; i < certificateChain.Length; i++)
                    certificateChain[i] = new EnterpriseDT.Net.Ftp.Ssl.SSLFTPCertificate(certchain[i]);

                throw new SSLFTPException(e.Message, certificateChain, e);
            }
        }

        internal void SetSecureMode(bool waitOnShutdownSSL)
        {
            ((SslSocket) controlSock).SecureSocket.ShutdownSsl(waitOnShutdownSSL);
        }

        internal void ResetSecureSession()
        {
            ((SslSocket) controlSock).SecureSocket.ChangeSecurityProtocol(
                EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None);
            this.done = false;
            return;
        }

        /// <summary>
        /// Creates an FTPDataSocket for an active connection on the specified port
        /// </summary>
        /// <param name="port"></param>
        internal override FTPDataSocket CreateActiveDataSocket(int port)
        {
            if (log.DebugEnabled)
                log.Debug("Creating active data socket on port " + port);

            ConnectionInfo secureProtocolDisabled = (ConnectionInfo) this.secureProtocolFlags.Clone();
            secureProtocolDisabled.Protocol = EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None;

            EnterpriseDT.Net.BaseSocket DataSocket = new SslSocket(
                AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp,
                secureProtocolDisabled, this.sslFlags, logTag);

            ListenOnActivePort(port, DataSocket);

            return new App.Ftp.Secure.SslActiveDataSocket(
                (GetControlSecured() ? this.secureProtocolFlags.Protocol : EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None),
                proxyConnector, DataSocket, this.sslFlags);
        }

        // passive
        /// <summary>
        /// Creates a passive data socket and connects to the passed address
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        internal override FTPDataSocket CreatePassiveDataSocket(String address, int port)
        {
            ConnectionInfo secureProtocolDisabled = (ConnectionInfo) this.secureProtocolFlags.Clone();
            secureProtocolDisabled.Protocol = EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None;

            EnterpriseDT.Net.BaseSocket DataSocket = new SslSocket(
                AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp,
                    secureProtocolDisabled, this.sslFlags, logTag);

            ConnectPassiveDataSocket(address, port, DataSocket);

            return new SslPassiveDataSocket(
                (GetControlSecured() ? this.secureProtocolFlags.Protocol : EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None),
                proxyConnector, DataSocket, this.sslFlags);
        }

        /// <summary>
        /// Whether or not the SSL handshake has been done
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetHandshakeComplete()
        {
            return done;
        }

        /// <summary>
        /// Whether or not the SSL handshake has been done
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void SetHandshakeComplete(bool value)
        {
            done = value;
        }

        /// <summary>
        /// Returns whether or not the control connection is secure
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetControlSecured()
        {
            return controlSecured;
        }

        /// <summary>
        /// Sets whether or not the control connection is secure
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void SetControlSecured(bool value)
        {
            controlSecured = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        private SslSocket GetSslControlSocket()
        {
            return (SslSocket) this.controlSock;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public SSLFTPCertificate GetServerCertificate()
        {
            return new SSLFTPCertificate(GetSslControlSocket().SecureSocket.GetRemoteCertificate());
        }
    } 
}
