using System;

using EnterpriseDT.Net;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Encapsulates the "Username/Password" Auth Method in the SOCKS5 authentication
	/// greeting.
	/// </summary>
	public class Socks5UserNamePasswordAuthMethod : Socks5AuthMethod
	{
		/// <summary>
		/// The code for this authentication method, as defined by the
		/// IETF (RFC 1929).
		/// </summary>
		public const byte CODE         = 0x02;

		/// <summary>
		/// Simple class logger instance.
		/// </summary>
		private static readonly Logger log = Logger.GetLogger("Socks5UserNamePasswordAuthMethod");

		/// <summary>
		/// Both start empty rather than null. The length checks in Authenticate dereference them,
		/// so setting either to null makes Authenticate throw.
		/// </summary>
		private string userName = "";
		private string password = "";

		/// <summary>
		/// Base constructor, for subclasses.
		/// </summary>
		public Socks5UserNamePasswordAuthMethod()
		{
		}

		/// <summary>
		/// Public constructor, allows initialization of the username and
		/// password at the time of instantiaion.
		/// </summary>
		/// <param name="userName"></param>
		/// <param name="password"></param>
		public Socks5UserNamePasswordAuthMethod(string userName, string password)
		{
			this.userName = userName;
			this.password = password;
		}

		/// <summary>
		/// Get or set the username to be used in the connection for
		/// the SOCKS5 authentication greeting.
		/// </summary>
		public string UserName
		{
			get
			{
				return userName;
			}
			set{userName = value;}
		}

		/// <summary>
		/// Get or set the password to be used in the connection for
		/// the SOCKS5 authentication greeting.
		/// </summary>
		public string Password
		{
			get
			{
				return password;
			}
			set{password = value;}
		}

		internal override byte Code
		{
			get
			{
				return CODE;
			}
		}

		internal override void Authenticate(BaseSocket socket)
		{
			// Each length must fit in one byte. For example, 255 characters is accepted and 256 is
			// rejected.
			if (userName.Length >= 256)
                throw new SocksException("SOCKS5 UserName too long - maximum {0} characters.", 256);
			if (password.Length >= 256)
                throw new SocksException("SOCKS5 Password too long - maximum {0} characters.", 256);

			// +-----+------+----------+------+----------+
			// | VER | ULEN |  UNAME   | PLEN |  PASSWD  |
			// +-----+------+----------+------+----------+
            // | 1   | 1    | 1 to 255 | 1    |1 to 255  |
			// +-----+------+----------+------+----------+

			byte[] request = new byte[2 + userName.Length + 1 + password.Length];

			// 0x01 is the version of the username/password sub-negotiation, not the SOCKS version.
			request[0] = 0x01;
			request[1] = (byte)userName.Length;

			// The character count is used as the byte count, which assumes one byte per character.
			Array.Copy(
				SocksHelper.convertString(userName),
				0,
				request,
				2,
				userName.Length);

			request[2 + userName.Length] = (byte)password.Length;

			Array.Copy(
				SocksHelper.convertString(password),
				0,
				request,
				2 + userName.Length + 1,
				password.Length);

			log.Debug("Sending request:");
			socket.Send(request);


			// +-----+--------+
			// | VER | STATUS |
			// +-----+--------+
			// |  1  |    1   |
			// +-----+--------+

			byte[] response = new byte[2];
			socket.Receive(response);

			log.Debug("Response received:");
			SocksHelper.DumpByteArray(log,"  ",response);

			// Only the exact reply 01 00 counts as success. Any other reply closes the socket.
			if (response[0] != 0x01 || response[1] != 0x00)
			{
				socket.Close();
                throw new SocksException("SOCKS5 Authentication failure.");
			}
		}
	}
}
