namespace EnterpriseDT.Mentalis.Security.Ssl.Shared
{
	/// <summary>
	/// TLS alert descriptions carried by SslException.
	/// </summary>
	public enum AlertDescription
	{
		/// <summary>An inappropriate message was received</summary>
		UnexpectedMessage = 10,
		/// <summary>The certificate could not be accepted</summary>
		CertificateUnknown = 46,
		/// <summary>An internal error</summary>
		InternalError = 80
	}
}
