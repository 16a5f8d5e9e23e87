using System;
using System.IO;
using System.Net.Sockets;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// An FTP data connection: passive (<see cref="FTPPassiveDataSocket"/>, connected to the
	/// server) or active (<see cref="FTPActiveDataSocket"/>, accepting the server's connection).
	/// </summary>
	public abstract class FTPDataSocket
	{
		/// <summary>
		/// The socket: connected (passive) or listening (active).
		/// </summary>
		internal BaseSocket sock;

		/// <summary>
		/// Timeout in milliseconds for accepting and reading (0 means none).
		/// </summary>
		internal int timeout;

		/// <summary>
		/// The stream the data is read from or written to.
		/// </summary>
		internal abstract Stream GetStream();

		/// <summary>
		/// Closes the data connection.
		/// </summary>
		internal abstract void Close();

		/// <summary>
		/// The state of the socket data is read from.
		/// </summary>
		internal virtual bool Poll(int microseconds, SelectMode mode)
		{
			return sock.Poll(microseconds, mode);
		}

		/// <summary>
		/// Bytes ready to be read.
		/// </summary>
		internal virtual int Available
		{
			get { return sock.Available; }
		}

		/// <summary>
		/// Sets the timeout (milliseconds; 0 means none) of the socket's reads and writes.
		/// </summary>
		internal int Timeout
		{
			get { return timeout; }
			set
			{
				timeout = value;
				sock.SetTimeout(value);
			}
		}
	}
}
