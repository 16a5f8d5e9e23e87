namespace EnterpriseDT.Net.Ftp
{
	using System;

	/// <summary>
	/// Thrown by the FTP client for a failed command or an unexpected reply.
	/// </summary>
	[Serializable]
	public class FTPException : FileTransferException
	{
		public FTPException(string message) : base(message)
		{
		}

		public FTPException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <param name="message">the reply's text</param>
		/// <param name="replyCode">the reply's code as the server sent it</param>
		public FTPException(string message, string replyCode) : base(message, ParseCode(replyCode))
		{
		}

		private static int ParseCode(string replyCode)
		{
			int code;
			return int.TryParse(replyCode, out code) ? code : -1;
		}
	}
}
