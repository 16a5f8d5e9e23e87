namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// Whose certificate is checked.
	/// </summary>
	public enum AuthType
	{
		/// <summary>A client's certificate</summary>
		Client,
		/// <summary>A server's certificate</summary>
		Server
	}
}
