namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Provides the "No Authentication" Auth Method for sending
	/// the SOCKS5 authentication greeting.
	/// </summary>
	public class Socks5NoAuthMethod : Socks5AuthMethod
	{
		/// <summary>
		/// The code for this authentication method, as defined by the
		/// IETF (RFC 1928).
		/// </summary>
		public const byte CODE         = 0x00;

		internal override byte Code
		{
			get
			{
				return CODE;
			}
		}

		/// <summary>
		/// No further exchange is needed once the proxy accepts "no authentication".
		/// </summary>
		internal override void Authenticate(
			EnterpriseDT.Net.BaseSocket socket){}
	}
}
