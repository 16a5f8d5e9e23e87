/*
 * Wraps a System.Net.HttpWebResponse so it can be returned as an HttpResponseAdapter. Each member
 * passes straight through to the wrapped response.
 */
using System;
using System.IO;
using System.Net;

using EnterpriseDT.Net.Ftp.Http;

namespace FtpHttpResponses
{
	/// <summary>
	/// Implements HttpResponseAdapter on top of System.Net.HttpWebResponse
	/// </summary>
	internal class HttpWebResponseAdapter : HttpResponseAdapter
	{
		private System.Net.HttpWebResponse instance;

		public HttpWebResponseAdapter(System.Net.HttpWebResponse instance) : base()              
		{
			this.instance = instance;
		}

		#region HttpResponseAdapter Members

		public System.Net.HttpStatusCode GetStatusCode()
		{
			return this.instance.StatusCode;
		}
     
		public string GetStatusDescription()
		{
			return this.instance.StatusDescription;
		}

		public System.Net.CookieCollection Cookies
		{
			get
			{
				return instance.Cookies;
			}
		}
     
		public DateTime GetLastModified()
		{
			return this.instance.LastModified;
		}
     
		public long GetContentLength()
		{
			// HttpWebResponse reports -1 here when the server sent no Content-Length header.
			return this.instance.ContentLength;
		}
      
		public Stream GetResponseStream()
		{
			return this.instance.GetResponseStream();
		}
          
		/// <summary>
		/// Closing releases the underlying connection. A stream from GetResponseStream can't be
		/// read after this.
		/// </summary>
		public void Close()
		{
			this.instance.Close();
		}

		#endregion
	}
}
