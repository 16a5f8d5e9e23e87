using System.IO;

namespace EnterpriseDT.Net.Ftp.Http
{
	/// <summary>
	/// An HTTP request as HttpClient uses it; FtpHttpTransport.HttpWebRequestAdapter implements it
	/// over System.Net.HttpWebRequest.
	/// </summary>
	internal interface HttpRequest
	{
		/// <summary>
		/// Opens the stream the request body is written to.
		/// </summary>
		Stream GetRequestStream();

		/// <summary>
		/// Returns the absolute URI of the request.
		/// </summary>
		string GetRequestUri();

		/// <summary>
		/// Sets the HTTP method (e.g. "PUT", "HEAD", "DELETE").
		/// </summary>
		void SetMethod(string value);

		/// <summary>
		/// Sets the length of the request body.
		/// </summary>
		void SetContentLength(long value);

		/// <summary>
		/// Asks for the resource from the given byte to its end.
		/// </summary>
		void AddRange(long startPosition);

		/// <summary>
		/// Sends the request and returns the server's response.
		/// </summary>
		HttpResponseAdapter GetResponse();
	}
}
