namespace EnterpriseDT.Net.Ftp
{
  using System;

  /// <summary>
  /// This exception is thrown when an attempt is made to call methods on 
  /// an FTPConnection that has been closed due to a connection termination
  /// </summary>
  /// <remarks>
  /// This may occur when trying to execute FTP commands on it
  /// after the client connection has been closed.
  /// </remarks>
  [Serializable()]
  public class FTPConnectionClosedException : FTPException
  {
    /// <summary>
    /// Creates an instance of FTPConnectionClosedException with the specified exception description.
    /// </summary>
    /// <param name="message">The description of the error that occurred.</param>
    public FTPConnectionClosedException(String message)
      : base(message)
    {
    }


    /// <summary>
    /// Initializes a new instance of the FTPConnectionClosedException class with the 
    /// specified message and FTP reply code.
    /// </summary>
    /// <param name="message">The description of the error that occurred.</param>
    /// <param name="replyCode">The FTP reply code associated with this message.</param>
		public FTPConnectionClosedException(String message, String replyCode)
      : base(message, replyCode)
    {
    }
  }
}
