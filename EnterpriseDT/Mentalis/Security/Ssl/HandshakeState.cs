using System;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// Called when a handshake has completed (ok) or failed (e holds why).
	/// </summary>
	internal delegate void HandshakeState(bool ok, Exception e);
}
