using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Describes the transfer or deletion of a remote file.
	/// </summary>
	public class FTPFileTransferEventArgs : FTPCancelableEventArgs
	{
		private string localPath;
		private string remotePath;
		private long remoteFileSize;
		private DateTime lastWriteTime;

		internal FTPFileTransferEventArgs(string localPath, string remotePath, long remoteFileSize,
			DateTime lastWriteTime, bool canBeCancelled, bool cancel, Exception ex)
			: base(canBeCancelled, cancel, ex)
		{
			this.localPath = localPath;
			this.remotePath = remotePath;
			this.remoteFileSize = remoteFileSize;
			this.lastWriteTime = lastWriteTime;
		}

		/// <summary>
		/// The local file (null for streams, byte arrays and deletions).
		/// </summary>
		public string LocalPath
		{
			get { return localPath; }
		}

		/// <summary>
		/// The remote file.
		/// </summary>
		public string RemotePath
		{
			get { return remotePath; }
		}

		/// <summary>
		/// The size of the remote file once transferred.
		/// </summary>
		public long RemoteFileSize
		{
			get { return remoteFileSize; }
		}

		/// <summary>
		/// When the remote file was last written.
		/// </summary>
		public DateTime LastWriteTime
		{
			get { return lastWriteTime; }
		}
	}
}
