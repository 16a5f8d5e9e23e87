using System.Collections.Specialized;
using EnterpriseDT.Net.Ftp.Http;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Supplementary parameters for an FTP transfer
	/// </summary>
	public class TransferParameters
	{
	    /// <summary>
	    /// The collection is created once and never replaced, so callers add parameters to it
	    /// directly instead of assigning a new one.
	    /// </summary>
	    private NameValueCollection _httpParameters = new NameValueCollection();

		/// <summary>
		/// Additional HTTP parameters to be added to the request
		/// </summary>
		public NameValueCollection HttpParameters => _httpParameters;

	    /// <summary>
	    /// GET is used unless the caller sets another method.
	    /// </summary>
	    private HttpMethod _httpMethod = HttpMethod.GET;
		/// <summary>
		/// HTTP method.
		/// </summary>
	    public HttpMethod HttpMethod
	    {
	        get => _httpMethod;
	        set => _httpMethod = value;
	    }
	}
}
