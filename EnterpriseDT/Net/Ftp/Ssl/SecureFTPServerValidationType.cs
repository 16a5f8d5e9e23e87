namespace EnterpriseDT.Net.Ftp.Ssl
{
	/// <summary>
	/// How the server's certificate (FTPS, HTTPS) or public key (SFTP/SCP) is validated.
	/// </summary>
	public enum SecureFTPServerValidationType
	{
		/// <summary>No validation</summary>
		None,
		/// <summary>Validated automatically, including the server's name</summary>
		Automatic,
		/// <summary>Validated automatically, without checking the server's name</summary>
		AutomaticNoNameCheck,
		/// <summary>Validated by the ValidatingServer event's handler</summary>
		Callback
	}
}
