namespace EnterpriseDT.Net.Ftp.Http
{
	/// <summary>
	/// HTTP method HttpClient uses for downloads: GET, or POST with the HTTP parameters as the body.
	/// </summary>
	public enum HttpMethod
	{
		/// <summary>
		/// HTTP GET.
		/// </summary>
		GET,

		/// <summary>
		/// HTTP POST.
		/// </summary>
		POST
	}
}
