namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// How the peer's certificate is verified.
	/// </summary>
	public enum CredentialVerification
	{
		/// <summary>Not verified</summary>
		None,
		/// <summary>Verified by the CertVerifyHandler in the connection's settings</summary>
		Manual,
		/// <summary>Verified automatically, including the server's name</summary>
		Auto,
		/// <summary>Verified automatically, without the server's name</summary>
		AutoWithoutCName
	}
}
