using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Reports the progress of a transfer.
	/// </summary>
	public class BytesTransferredEventArgs : FTPEventArgs
	{
		private string remoteFile;
		private long byteCount;
		private long resumeOffset;

		/// <param name="remoteFile">the remote file</param>
		/// <param name="byteCount">bytes transferred so far in this transfer</param>
		/// <param name="resumeOffset">the offset the transfer was resumed from (0 if none)</param>
		public BytesTransferredEventArgs(string remoteFile, long byteCount, long resumeOffset)
		{
			this.remoteFile = remoteFile;
			this.byteCount = byteCount;
			this.resumeOffset = resumeOffset;
		}

		/// <summary>
		/// The remote file.
		/// </summary>
		public string RemoteFile
		{
			get { return remoteFile; }
		}

		/// <summary>
		/// Bytes transferred so far in this transfer.
		/// </summary>
		public long ByteCount
		{
			get { return byteCount; }
		}

		/// <summary>
		/// The offset the transfer was resumed from (0 if none).
		/// </summary>
		public long ResumeOffset
		{
			get { return resumeOffset; }
		}
	}
}
