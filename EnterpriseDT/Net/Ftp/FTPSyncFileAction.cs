namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// What synchronisation does with a pair of files.
	/// </summary>
	public enum FTPSyncFileAction
	{
		/// <summary>Nothing</summary>
		None,
		/// <summary>Upload the local file</summary>
		Upload,
		/// <summary>Download the remote file</summary>
		Download,
		/// <summary>Delete the local file</summary>
		DeleteLocal,
		/// <summary>Delete the remote file</summary>
		DeleteRemote
	}
}
