using EnterpriseDT.Net.Ftp;

namespace RecursiveOperations
{
	/// <summary>
	/// Recursive operations over an ExFTPConnection. Transfers go through the connection's own
	/// synchronous methods (retries, integrity checks and events included), never through the
	/// pool, so they run on the connection that holds the operation.
	/// </summary>
	internal class ConnRecursiveOperations : AbstractRecursiveOperations
	{
		private ExFTPConnection connection;

		internal ConnRecursiveOperations(ExFTPConnection connection)
		{
			this.connection = connection;
		}

		protected override string GetWorkingDirectory()
		{
			return connection.ServerDirectory;
		}

		protected override void ChangeDirectory(string directory)
		{
			if (!connection.ChangeWorkingDirectory(directory))
				throw new FTPException("Could not change to directory " + directory);
		}

		protected override FTPFile[] ListDirectory(string directory)
		{
			return connection.GetFileInfos(directory);
		}

		protected override void CreateDirectory(string directory)
		{
			connection.CreateDirectory(directory);
		}

		protected override void DeleteDirectory(string directory)
		{
			connection.DeleteDirectory(directory);
		}

		protected override void DeleteFile(string remoteFile)
		{
			connection.DeleteFile(remoteFile);
		}

		protected override void UploadFile(string localPath, string remoteFile)
		{
			connection.SyncUploadFile(localPath, remoteFile, WriteMode.Overwrite);
		}

		protected override void DownloadFile(string localPath, string remoteFile)
		{
			connection.SyncDownloadFile(localPath, remoteFile, WriteMode.Overwrite, new TransferParameters());
		}

		protected override FTPTransferType TransferType
		{
			get { return connection.TransferType; }
			set { connection.TransferType = value; }
		}
	}
}
