using System;
using System.IO;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Describes the start or end of a transfer. A handler of the start of a transfer
	/// to or from a local file may change <see cref="LocalFilePath"/>.
	/// </summary>
	public class TransferEventArgs : FTPEventArgs
	{
		private Stream dataStream;
		private string localFilePath;
		private string remoteFilename;
		private TransferDirection direction;
		private FTPTransferType transferType;

		/// <summary>
		/// A transfer to or from a stream.
		/// </summary>
		public TransferEventArgs(Stream dataStream, string remoteFilename, TransferDirection direction, FTPTransferType transferType)
		{
			this.dataStream = dataStream;
			this.remoteFilename = remoteFilename;
			this.direction = direction;
			this.transferType = transferType;
		}

		/// <summary>
		/// A transfer to or from a local file.
		/// </summary>
		public TransferEventArgs(string localFilePath, string remoteFilename, TransferDirection direction, FTPTransferType transferType)
		{
			this.localFilePath = localFilePath;
			this.remoteFilename = remoteFilename;
			this.direction = direction;
			this.transferType = transferType;
		}

		/// <summary>
		/// The stream transferred (null for a local file).
		/// </summary>
		public Stream DataStream
		{
			get { return dataStream; }
		}

		/// <summary>
		/// The local file transferred (null for a stream).
		/// </summary>
		public string LocalFilePath
		{
			get { return localFilePath; }
			set { localFilePath = value; }
		}

		/// <summary>
		/// The remote file.
		/// </summary>
		public string RemoteFilename
		{
			get { return remoteFilename; }
		}

		/// <summary>
		/// Upload or download.
		/// </summary>
		public TransferDirection Direction
		{
			get { return direction; }
		}

		/// <summary>
		/// ASCII or binary.
		/// </summary>
		public FTPTransferType TransferType
		{
			get { return transferType; }
		}
	}
}
