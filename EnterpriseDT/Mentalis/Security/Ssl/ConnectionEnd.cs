namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// Which end of the connection a secure socket is.
	/// </summary>
	public enum ConnectionEnd
	{
		/// <summary>The client, which starts the handshake</summary>
		Client,
		/// <summary>The server</summary>
		Server
	}
}
