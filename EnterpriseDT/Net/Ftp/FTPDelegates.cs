using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Decides whether a file takes part in a multiple operation.
	/// </summary>
	public delegate bool FileFilter(FTPFile file);

	/// <summary>
	/// Handles a command sent to, or a reply received from, the server.
	/// </summary>
	public delegate void FTPMessageHandler(object sender, FTPMessageEventArgs e);

	/// <summary>
	/// Handles the progress of a transfer.
	/// </summary>
	public delegate void BytesTransferredHandler(object sender, BytesTransferredEventArgs e);

	/// <summary>
	/// Handles the start or end of a transfer.
	/// </summary>
	public delegate void TransferHandler(object sender, TransferEventArgs e);

	/// <summary>
	/// Receives each file of a directory listing as it is parsed.
	/// </summary>
	public delegate void FTPFileCallback(object sender, FTPDirectoryListEventArgs e);

	/// <summary>
	/// Handles an error in an asynchronous operation.
	/// </summary>
	public delegate void FTPErrorEventHandler(object sender, FTPErrorEventArgs e);

	/// <summary>
	/// Handles the loading, saving or clearing of a connection's properties.
	/// </summary>
	public delegate void FTPLoadSaveEventHandler(object sender, FTPLoadSaveEventArgs e);

	/// <summary>
	/// Handles the start or end of a synchronisation.
	/// </summary>
	public delegate void FTPSyncEventHandler(object sender, FTPSyncEventArgs e);

	/// <summary>
	/// Handles the synchronisation of a pair of files.
	/// </summary>
	public delegate void FTPSyncFileEventHandler(object sender, FTPSyncFileEventArgs e);

	/// <summary>
	/// Handles the creation, deletion or change of a directory.
	/// </summary>
	public delegate void FTPDirectoryEventHandler(object sender, FTPDirectoryEventArgs e);

	/// <summary>
	/// Handles a directory listing.
	/// </summary>
	public delegate void FTPDirectoryListEventHandler(object sender, FTPDirectoryListEventArgs e);

	/// <summary>
	/// Handles the transfer or deletion of a file.
	/// </summary>
	public delegate void FTPFileTransferEventHandler(object sender, FTPFileTransferEventArgs e);

	/// <summary>
	/// Handles the renaming of a file.
	/// </summary>
	public delegate void FTPFileRenameEventHandler(object sender, FTPFileRenameEventArgs e);
}
