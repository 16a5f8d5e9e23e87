using RecursiveOperations;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Recursive operations over a file transfer client (ExFTPClient, HttpClient), through its
	/// single-file operations.
	/// </summary>
	internal class BulkOperations : AbstractRecursiveOperations
	{
		/// <summary>
		/// All bulk work goes through this client's single-file operations and its working
		/// directory.
		/// </summary>
		private IFileTransferClient client;

		internal BulkOperations(IFileTransferClient client)
		{
			this.client = client;
		}

		protected override string GetWorkingDirectory()
		{
			return client.Pwd();
		}

		protected override void ChangeDirectory(string directory)
		{
			client.ChDir(directory);
		}

		protected override FTPFile[] ListDirectory(string directory)
		{
			return client.DirDetails(directory);
		}

		protected override void CreateDirectory(string directory)
		{
			client.MkDir(directory);
		}

		protected override void DeleteDirectory(string directory)
		{
			client.RmDir(directory);
		}

		protected override void DeleteFile(string remoteFile)
		{
			client.Delete(remoteFile);
		}

		protected override void UploadFile(string localPath, string remoteFile)
		{
			client.Put(localPath, remoteFile);
		}

		protected override void DownloadFile(string localPath, string remoteFile)
		{
			client.Get(localPath, remoteFile);
		}

		/// <summary>
		/// Shared with the client, so a mode set during a bulk transfer stays in place for later
		/// transfers.
		/// </summary>
		protected override FTPTransferType TransferType
		{
			get { return client.TransferType; }
			set { client.TransferType = value; }
		}
	}
}
