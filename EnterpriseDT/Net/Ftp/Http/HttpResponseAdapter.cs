using System;
using System.IO;
using System.Net;

namespace EnterpriseDT.Net.Ftp.Http
{
	/// <summary>
	/// An HTTP response as HttpClient reads it; FtpHttpResponses.HttpWebResponseAdapter implements
	/// it over System.Net.HttpWebResponse.
	/// </summary>
	internal interface HttpResponseAdapter
	{
		/// <summary>
		/// Status code of the response.
		/// </summary>
		HttpStatusCode GetStatusCode();

		/// <summary>
		/// Status text of the response.
		/// </summary>
		string GetStatusDescription();

		/// <summary>
		/// Cookies the server set.
		/// </summary>
		CookieCollection Cookies { get; }

		/// <summary>
		/// Last-Modified time of the resource.
		/// </summary>
		DateTime GetLastModified();

		/// <summary>
		/// Content length, or -1 when the server sent none.
		/// </summary>
		long GetContentLength();

		/// <summary>
		/// Stream holding the response body.
		/// </summary>
		Stream GetResponseStream();

		/// <summary>
		/// Releases the response and its connection.
		/// </summary>
		void Close();
	}
}
