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
      return sock.GetStream();
    }


    internal FTPPassiveDataSocket(BaseSocket sock)
    {
      this.sock = sock;
    }

    /// <summary>
    /// The socket is connected already, directly or through the proxy.
    /// </summary>
    internal FTPPassiveDataSocket(ProxyConnectors.ProxyConnector proxyConnector, BaseSocket sock) : this(sock)
    {
    }


    internal override void Close()
    {
      sock.Close();
    }
  }
}
