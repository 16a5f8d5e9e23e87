using EnterpriseDT.Net;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Encapsulates the "GSSAPI" Auth Method in the SOCKS5 authentication
	/// greeting. (Not yet supported).
	/// </summary>
	public class Socks5GssapiMethod : Socks5AuthMethod
	{
		/// <summary>
		/// The code for this authentication method, as defined by the
		/// IETF (RFC 1928).
		/// </summary>
		public const byte CODE = 0x01;

		/// <summary>
		/// Public constructor for the GSS-API method -
		/// unsupported method, SOCKS functions will fail
		/// if this is used.
		/// </summary>
		public Socks5GssapiMethod()
		{
			// Constructing this class always throws, so it can never be added to a collection.
			throw new SocksException("GSSAPI authentication not yet supported.");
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
			// The socket is closed before throwing, so a failed negotiation leaves no open
			// connection to the proxy.
			socket.Close();
			throw new SocksException("GSSAPI authentication not yet supported.");
		}
	}
}
