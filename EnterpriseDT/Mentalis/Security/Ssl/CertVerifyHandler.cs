using CertificateValidation;
using CertificateWrappers;
using FlagUtilities;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// Verifies the peer's certificate when the verification is Manual: sets result's flag to
	/// accept it. status is the outcome of the automatic check.
	/// </summary>
	internal delegate void CertVerifyHandler(SecureSocket socket, ConnectionCallbacks remote,
		CertificateVerifier chain, EnabledFlag result, CertificateStatus status);
}
