using System;
using System.Net;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net;
using EnterpriseDT.Net.Proxy;

namespace ProxyConnectors
{
	/// <summary>
	/// Base class for connecting through a proxy.
	/// </summary>
	internal abstract class ProxyConnector
	{
		/// <summary>
        /// log
		/// </summary>
        private static readonly Logger log = EnterpriseDT.Util.Debug.Logger.GetLogger("ProxyConnector");
                    
		/// <summary>
		/// Proxy which connections are being established for
		/// </summary>
		protected ProxySettings Settings;

		/// <summary>
		/// Local address for this connector.
		/// </summary>
		protected System.Net.IPEndPoint LocalEndPoint;

        /// <summary>
        /// Null and -1 mean not set; this class only reads these, so subclasses must fill them in.
        /// </summary>
        protected String ProxyHost = null;

        protected int ProxyPort = -1;

		/// <summary>
		/// Null settings are rejected here, so connectors built this way always have Settings.
		/// </summary>
		public ProxyConnector(ProxySettings pps)
		{
			if (pps == null)
				throw new System.IO.IOException("ProxySettings argument is null.");

			this.Settings = pps;
            // ToString masks the password with asterisks, so the log shows only its length.
            log.Debug("ProxySettings: " + pps.ToString());
		}

        /// <summary>
        /// Leaves Settings null; used by connectors that take their settings from elsewhere, such
        /// as a SOCKS context.
        /// </summary>
        public ProxyConnector()
        {
        }

		/// <summary>
		/// Proxy that all connections should be made through
		/// </summary>
		public ProxySettings ProxySettings
		{
			get { return this.Settings; }
		}

		/// <summary>
		/// The local address for proxy connections.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public void SetLocalEndPoint(System.Net.IPEndPoint value)
		{
			// Stored as given with no check; null is allowed and GetLocalEndPoint returns it
			// unchanged.
			this.LocalEndPoint = value;
		}
        
		/// <summary>
		/// The local address for proxy connections.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public System.Net.IPEndPoint GetLocalEndPoint()
		{
			return LocalEndPoint;
		}

        /**
         * @return Returns the proxy host.
         */
        [System.Runtime.CompilerServices.SpecialName]
        public String GetProxyHost()
        {
            return ProxyHost;
        }

        /**
         * @return Returns the proxy port.
         */
        [System.Runtime.CompilerServices.SpecialName]
        public int GetProxyPort()
        {
            return ProxyPort;
        }

		/// <summary>
		/// Connects the passed socket to the given address and port.
		/// </summary>
		public abstract void Connect(EnterpriseDT.Net.BaseSocket proxyAppSocket,
            System.Net.IPAddress address, int port);                             

        /// <summary>
        /// Start the proxy connector connecting
        /// </summary>
        /// <param name="proxyAppSocket"></param>
        /// <param name="address"></param>
        /// <param name="port"></param>
        public abstract void Connect(BaseSocket proxyAppSocket,
            String address, int port);

		/// <summary>
		/// Starts listening on the proxy.
		/// </summary>
		/// <exception cref="NotSupportedException">If listening is not supported
		/// </exception>
        public virtual void Listen(BaseSocket proxyAppSocket, IPAddress address)
		{
			// Listening and accepting are refused by default; only connectors that override these
			// support incoming connections.
			throw new System.NotSupportedException(
					"Listen() not implemented for this connector");
		}

		/// <summary>
		/// Starts listening on the proxy.
		/// </summary>
		/// <exception cref="NotSupportedException">If listening is not supported
		/// </exception>
        public virtual void Listen(BaseSocket proxyAppSocket, 
            String host)
        {
			throw new System.NotSupportedException(
					"Listen() not implemented for this connector");
		}

		/// <summary>
		/// Starts listening on the proxy.
		/// </summary>
		/// <exception cref="NotSupportedException">If listening is not supported
		/// </exception>
        public virtual void Listen(BaseSocket proxyAppSocket)
        {
			throw new System.NotSupportedException(
					"Listen() not implemented for this connector");
		}
                  
		/// <summary>
		/// Accepts an incoming connection on an open listen socket.
		/// </summary>
		/// <param name="proxyAppSocket">Socket to accept on</param>
		/// <exception cref="NotSupportedException">If accept() is not supported
		/// </exception>
		public virtual void Accept(BaseSocket proxyAppSocket)
		{
			throw new System.NotSupportedException(
					"Accept() not implemented for this connector");
		}
	}
}
