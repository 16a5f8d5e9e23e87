namespace EnterpriseDT.Net.Ftp
{
	using System;

	/// <summary>
	/// Base of the exceptions that the file transfer clients throw. Where the failure
	/// came from a server reply, <see cref="ReplyCode"/> holds the reply's code, else -1.
	/// </summary>
	[Serializable]
	public class FileTransferException : ApplicationException
	{
		private int replyCode = -1;

		public FileTransferException(string message) : base(message)
		{
		}

		public FileTransferException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public FileTransferException(string message, int replyCode) : base(message)
		{
			this.replyCode = replyCode;
		}

		/// <summary>The server's reply code, or -1 if there was none</summary>
		public int ReplyCode
		{
			get { return replyCode; }
		}
	}
}
