namespace EnterpriseDT.Net.Ftp
{
  using System.IO;

  /// <summary>
  /// Represents a passive mode FTP data connection.
  /// </summary>
  public class FTPPassiveDataSocket : FTPDataSocket
  {
    /// <summary>
    /// Returns the input stream of the data.
    /// </summary>
    internal override Stream GetStream()
    {
      // GetStream and Close both act on the socket passed to the constructor.
      return nkkX4mGGIJ.GetStream();
    }


    internal FTPPassiveDataSocket(BaseSocket sock)
    {
      nkkX4mGGIJ = sock;
    }


    internal override void Close()
    {
      nkkX4mGGIJ.Close();
    }
  }
}
