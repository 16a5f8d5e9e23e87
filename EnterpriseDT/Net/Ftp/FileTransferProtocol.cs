namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// The file transfer protocol a connection uses.
	/// </summary>
	public enum FileTransferProtocol
	{
		/// <summary>Plain FTP</summary>
		FTP,
		/// <summary>FTP secured with AUTH TLS</summary>
		FTPSExplicit,
		/// <summary>FTP over a TLS connection from the start</summary>
		FTPSImplicit,
		/// <summary>SSH file transfer</summary>
		SFTP,
		/// <summary>SSH secure copy</summary>
		SCP,
		/// <summary>HTTP downloads</summary>
		HTTP
	}
}
