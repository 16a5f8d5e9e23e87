namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// The direction of a transfer.
	/// </summary>
	public enum TransferDirection
	{
		/// <summary>From the client to the server</summary>
		UPLOAD,
		/// <summary>From the server to the client</summary>
		DOWNLOAD
	}
}
