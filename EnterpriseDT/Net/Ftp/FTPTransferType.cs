namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// The type of an FTP data transfer (TYPE A or TYPE I).
	/// </summary>
	public enum FTPTransferType
	{
		/// <summary>Text: line endings are converted</summary>
		ASCII,
		/// <summary>Binary: bytes are sent unchanged</summary>
		BINARY
	}
}
