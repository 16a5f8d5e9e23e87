namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Names the operations of a connection that can run as tasks; each task method
	/// carries a <see cref="MethodIdentifierAttribute"/> with one of these.
	/// </summary>
	public enum MethodIdentifier
	{
		ChangeGroup,
		ChangeMode,
		ChangeOwner,
		ChangeWorkingDirectory,
		ChangeWorkingDirectoryUp,
		Close,
		Connect,
		CreateDirectory,
		CreateSymbolicLink,
		DeleteDirectory,
		DeleteDirectoryTree,
		DeleteFile,
		DeleteMultipleFiles,
		DirectoryExists,
		DownloadByteArray,
		DownloadDirectory,
		DownloadFile,
		DownloadMultiple,
		DownloadStream,
		Exists,
		GetCommandHelp,
		GetFeatures,
		GetFileInfos,
		GetFiles,
		GetLastWriteTime,
		GetLocalCrc,
		GetRemoteCrc,
		GetSize,
		GetSystemType,
		GetWorkingDirectory,
		InvokeAdminCommand,
		InvokeCommandSSH,
		InvokeFTPCommand,
		InvokeSiteCommand,
		Login,
		RenameFile,
		ResumeNextDownload,
		ResumeNextTransfer,
		ResumeTransfer,
		SendPassword,
		SendUserName,
		Synchronize,
		TransferFileFXP,
		UploadByteArray,
		UploadDirectory,
		UploadFile,
		UploadMultiple,
		UploadStream
	}
}
