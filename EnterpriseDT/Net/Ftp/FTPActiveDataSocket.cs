using System;
using System.IO;
using System.Net.Sockets;

using EnterpriseDT.Util.Debug;
using ProxyConnectors;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// An active-mode FTP data connection: the client listens (directly, or through a
	/// SOCKS proxy's BIND) and the server connects to it.
	/// </summary>
	public class FTPActiveDataSocket : FTPDataSocket
	{
		private Logger log = Logger.GetLogger("FTPActiveDataSocket");

		/// <summary>
		/// The proxy listening for the client (null if none).
		/// </summary>
		internal ProxyConnector proxyConnector;

		/// <summary>
		/// The server's connection, once accepted.
		/// </summary>
		internal BaseSocket acceptedSock;

		/// <param name="proxyConnector">the proxy listening for the client (null if none)</param>
		/// <param name="sock">the listening socket</param>
		internal FTPActiveDataSocket(ProxyConnector proxyConnector, BaseSocket sock)
		{
			this.proxyConnector = proxyConnector;
			this.sock = sock;
		}

		/// <summary>
		/// Waits for the server's connection (within the timeout), unless already accepted.
		/// </summary>
		internal void AcceptConnection()
		{
			if (acceptedSock != null)
				return;
			log.Debug("Accepting data connection");
			if (proxyConnector != null)
			{
				proxyConnector.Accept(sock);
				acceptedSock = sock;
			}
			else
			{
				acceptedSock = sock.Accept((timeout + 999) / 1000);
				if (timeout > 0)
					acceptedSock.SetTimeout(timeout);
			}
			log.Debug("Accepted data connection from " + acceptedSock.RemoteEndPoint);
		}

		/// <summary>
		/// The stream of the server's connection, accepting it first if need be.
		/// </summary>
		internal override Stream GetStream()
		{
			AcceptConnection();
			return acceptedSock.GetStream();
		}

		internal override bool Poll(int microseconds, SelectMode mode)
		{
			AcceptConnection();
			return acceptedSock.Poll(microseconds, mode);
		}

		internal override int Available
		{
			get
			{
				if (acceptedSock == null)
					throw new IOException("Not accepted yet");
				return acceptedSock.Available;
			}
		}

		/// <summary>
		/// Closes the accepted connection, then the listening socket.
		/// </summary>
		internal override void Close()
		{
			if (acceptedSock != null && acceptedSock != sock)
				acceptedSock.Close();
			sock.Close();
		}
	}
}
