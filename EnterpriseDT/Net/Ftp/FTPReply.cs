namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A reply from an FTP server: its three-digit code, the text of its last line,
	/// and, for a multi-line reply, every line.
	/// </summary>
	public class FTPReply
	{
		private string replyCode;
		private string replyText;
		private string[] replyData;

		/// <param name="replyCode">the three-digit code</param>
		/// <param name="replyText">the text after the code</param>
		/// <param name="replyData">all lines of the reply, or null</param>
		public FTPReply(string replyCode, string replyText, string[] replyData)
		{
			this.replyCode = replyCode;
			this.replyText = replyText;
			this.replyData = replyData;
		}

		/// <summary>The reply's code, e.g. "226"</summary>
		public string ReplyCode
		{
			get { return replyCode; }
		}

		/// <summary>The reply's text</summary>
		public string ReplyText
		{
			get { return replyText; }
		}

		/// <summary>The lines of the reply</summary>
		public string[] ReplyData
		{
			get { return replyData; }
		}

		public override string ToString()
		{
			return replyCode + " " + replyText;
		}
	}
}
