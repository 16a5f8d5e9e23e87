using EnterpriseDT.Net;

namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Base class for SOCKS5 authentication method providers. Concrete subclasses
	/// should be used where an authentication method is required for SOCKS5 connection.
	/// </summary>
	public abstract class Socks5AuthMethod
	{
		/// <summary>
		/// Only available to implementors. Returns the SOCKS5 Authentication
		/// Method Code, which is defined by the IETF and is a simple byte.
		/// </summary>
		internal abstract byte Code
		{
			// This code is the key in Socks5AuthMethodCollection, so two methods with the same
			// code cannot be registered together.
			get;
		}

		/// <summary>
		/// Only available to implementors. This method should
		/// be overriden for the additional protocol negotiation
		/// specific to the authentication method. This is called (after connection
		/// to the SOCKS proxy and sending the greeting) by the
		/// SOCKS helper directly after receiving an acceptance notification
		/// for the Auth Method being used, allowing subclasses to execute
		/// the authentication method protocol negotiation.
		/// </summary>
		/// <param name="socket">
		/// The socket that the connection to the server is being attempted on - 
		/// this method may write to or read from this socket as part of the
		/// protocol negotiation required by the authentication method (e.g. to
		/// send username/password information) in order to allow authentication
		/// to be carried out with the SOCKS server.
		/// </param>
		internal abstract void Authenticate(BaseSocket socket);
	}
}
