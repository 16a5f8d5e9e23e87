using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Thrown when a transfer is cancelled; holds how many bytes had been transferred.
	/// </summary>
	[Serializable]
	public class FTPTransferCancelledException : FTPException
	{
		private long bytesTransferred;

		public FTPTransferCancelledException(string message, long bytesTransferred) : base(message)
		{
			this.bytesTransferred = bytesTransferred;
		}

		/// <summary>
		/// Bytes transferred before the transfer was cancelled.
		/// </summary>
		public long BytesTransferred
		{
			get { return bytesTransferred; }
		}
	}
}
