/*
 * Builds and configures a System.Net.HttpWebRequest in the constructor: timeout, user agent,
 * content type, credentials, cookies, an optional HTTP proxy and, for POST, a form-encoded body
 * that is written before the constructor returns. It then exposes the request through HttpRequest.
 * GetResponse wraps the server's reply in HttpWebResponseAdapter.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Http;
using EnterpriseDT.Net.Proxy;
using FtpHttpResponses;

namespace FtpHttpTransport
{
	/// <summary>
	/// Implements HttpRequest on top of System.Net.HttpWebRequest
	/// </summary>
	internal class HttpWebRequestAdapter : HttpRequest
	{
		private System.Net.HttpWebRequest instance;
		private EnterpriseDT.Util.Debug.Logger log; 

		public HttpWebRequestAdapter(string uri, HttpMethod method, FTPTransferType transferType, NameValueCollection data, int timeout, string userAgent, string username, string password, System.Net.CookieCollection cookieCollection, ProxySettings proxySettings) : base()
		{
			log = EnterpriseDT.Util.Debug.Logger.GetLogger("HttpRequest");
			
			instance = (System.Net.HttpWebRequest)WebRequest.Create(uri); 
			instance.Timeout = timeout;
			instance.UserAgent = userAgent;
			if(transferType == FTPTransferType.BINARY)
			{
				instance.ContentType = "application/octet-stream";
			}
			// Server credentials are set only when both username and password are non-null.
			if(username != null && password != null)
			{
				log.Debug("Setting credentials - username=" + username);
				instance.Credentials = new NetworkCredential(username, password);
			}

			// A fresh container is needed on every request so that Set-Cookie headers in the reply
			// are captured. Cookies passed in from an earlier response are sent along with the
			// request.
			instance.CookieContainer = new CookieContainer(); //possible that a request will return a Set-Cookie
			if(cookieCollection != null && cookieCollection.Count > 0)
			{
				instance.CookieContainer.Add(cookieCollection); //automatically sends cookies in new request
			}

			// Only an HTTP proxy is applied here; no settings or other proxy types leave the
			// request's default proxy in place.
			if(proxySettings != null && proxySettings.ProxyType.Equals(ProxyType.Http))
			{
				log.Debug("Setting HTTP proxy");
				WebProxy proxy = new WebProxy(proxySettings.ProxyAddress,proxySettings.ProxyPort); 
				if (proxySettings.UserName != null && proxySettings.Password != null)
				{			
					log.Debug("Setting HTTP proxy credentials");
					NetworkCredential c = new NetworkCredential(proxySettings.UserName, proxySettings.Password);

                    // The same credential is registered under Basic, Digest and NTLM, so it is
                    // found whichever of these schemes the proxy asks for.
                    CredentialCache cache = new CredentialCache();
                    cache.Add(proxy.Address, "Basic", c);
                    cache.Add(proxy.Address, "Digest", c);
                    cache.Add(proxy.Address, "NTLM", c);

					proxy.Credentials = cache;
				}
				instance.Proxy = proxy; 
			}

			// This check runs after the binary check, so a POST always sends the form content
			// type, replacing application/octet-stream.
			if(method == HttpMethod.POST)
			{
				instance.ContentType = "application/x-www-form-urlencoded";
				instance.Method = "POST";
				// For POST, data must not be null. An empty collection sends no body at all.
				if(data.Count > 0)
				{
					string postData =HttpClient.BuildQueryString(data); 
					log.Debug("POST: " + postData);
					byte[] bytes = System.Text.Encoding.UTF8.GetBytes(postData);
					// The length has to be set before GetRequestStream is called, because it must
					// be known before the body is written.
					instance.ContentLength = bytes.Length;
					using(Stream messageStream = instance.GetRequestStream())
					{
						messageStream.Write(bytes, 0, bytes.Length);
					}
				}
			}
		}

		#region HttpRequest Members

		public System.IO.Stream GetRequestStream()
		{
			return instance.GetRequestStream();
		}
		 
		public string GetRequestUri()
		{
			return instance.RequestUri.AbsoluteUri;
		}

		public void SetMethod(string value)
		{
			this.instance.Method = value;
		}
		 
		public void SetContentLength(long value)
		{
			this.instance.ContentLength = value;
		}
		 
		/// <summary>
		/// Asks the server for the bytes from startPosition to the end of the resource.
		/// </summary>
		public void AddRange(long startPosition)
		{
			this.instance.AddRange(startPosition);
		}
		 
		public HttpResponseAdapter GetResponse()
		{
			return new HttpWebResponseAdapter((System.Net.HttpWebResponse)this.instance.GetResponse());
		}

		#endregion           
    }
}
