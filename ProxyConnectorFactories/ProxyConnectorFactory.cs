using ProxyConnectors;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Proxy;

namespace ProxyConnectorFactories
{
    /// <summary>
    /// Utility class with static factory methods for creating proxy connectors
    /// </summary>
    internal class ProxyConnectorFactory
    {
	    /// <summary>
	    /// Returns a ProxyConnector based on the passed ProxySettings instance
	    /// </summary>
	    /// <param name="pps">proxy settings that are being used</param>
	    /// <returns></returns>
	    /// <exception cref="FTPException">If the proxy address or port is not set, or
	    /// no proxy is requested</exception>
	    internal static ProxyConnector CreateProxyConnector(ProxySettings pps)
	    {
	        // Address and port are checked before the type, so missing values fail even when
	        // NoProxy is selected.
	        if (pps.ProxyAddress == null)
				throw new FTPException("Proxy address not set.");

			// -1 is the unset default, so any negative port is treated as not set.
			if (pps.ProxyPort < 0)
				throw new FTPException("Proxy port-number not set.");
	        
	        // Any type other than Http or NoProxy falls through to a SOCKS connector.
	        if (pps.ProxyType == ProxyType.Http)
	            return new HttpProxyConnector(pps);
	        else if (pps.ProxyType == ProxyType.NoProxy)
				throw new FTPException("No proxy requested.");

            // default to socks
	        return new SocksProxyConnector(pps);
	    }

		/**
		 * @param socks context to be used to proxy the connection through
		 * @return a ProxyConnector configured to connect through the specified SOCKS 
		 * context 
		 * @throws FTPException if the SOCKS proxy address or port is not set.
		 */
		internal static ProxyConnector CreateSocksConnector(EnterpriseDT.Util.Socks.SocksContext ctx)
        {
			// The same checks as for ProxySettings, applied to the SOCKS context instead.
			if (ctx.ProxyAddress == null)
				throw new FTPException("SOCKS proxy address not set.");

			if (ctx.ProxyPort < 0)
				throw new FTPException("SOCKS proxy port-number not set.");
	        
			// create a SOCKS connector
			return new SocksProxyConnector(ctx);
        }

		/// <summary>
		/// The connector for the SOCKS context if set, else for the proxy settings unless they
		/// say NoProxy; null for a direct connection
		/// </summary>
		internal static ProxyConnector Create(EnterpriseDT.Util.Socks.SocksContext ctx, ProxySettings pps)
		{
			if (ctx != null)
				return CreateSocksConnector(ctx);
			if (pps != null && pps.ProxyType != ProxyType.NoProxy)
				return CreateProxyConnector(pps);
			return null;
		}
	}

}
