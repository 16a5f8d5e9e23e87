namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// How FTP data connections are made.
	/// </summary>
	public enum FTPConnectMode
	{
		/// <summary>Active mode: the server connects to the client (PORT/EPRT)</summary>
		ACTIVE,
		/// <summary>Passive mode: the client connects to the server (PASV/EPSV)</summary>
		PASV
	}
}
