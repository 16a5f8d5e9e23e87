using System;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// Options of a secure connection.
	/// </summary>
	[Flags]
	public enum SecurityFlags
	{
		/// <summary>No options</summary>
		Default = 0,
		/// <summary>The server asks the client for a certificate</summary>
		MutualAuthentication = 1,
		/// <summary>Sessions are not resumed</summary>
		DisableSessionResumption = 2,
		/// <summary>Diffie-Hellman groups other than the known ones are accepted</summary>
		AllowCustomDHGroups = 4,
		/// <summary>Extended master secret is not required</summary>
		DisableExtendedMasterSecretSessionResumption = 8
	}
}
