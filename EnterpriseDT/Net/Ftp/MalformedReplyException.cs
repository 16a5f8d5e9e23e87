namespace EnterpriseDT.Net.Ftp
{
  using System;
  
  /// <summary>
  /// This exception is thrown when an FTP server responds with an
  /// unexpected response code that could not be parsed.
  /// </summary>
  [Serializable()]
	public class MalformedReplyException : FTPException 
	{
		
		/// <summary>
		/// Initializes a new instance of the MalformedReplyException class with the 
		/// specified message.
		/// </summary>
		/// <param name="message">The description of the error that occurred.</param> 
		public MalformedReplyException(String message) : base(message) 
		{
		}
	}
}
