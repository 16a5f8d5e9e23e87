namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// The outcome of checking a certificate.
	/// </summary>
	public enum CertificateStatus
	{
		/// <summary>The certificate is valid</summary>
		ValidCertificate,
		/// <summary>Not within its validity period</summary>
		Expired,
		/// <summary>Invalid or missing basic constraints</summary>
		InvalidBasicConstraints,
		/// <summary>The chain could not be built</summary>
		InvalidChain,
		/// <summary>The name is not permitted</summary>
		InvalidName,
		/// <summary>The validity periods of the chain do not nest</summary>
		InvalidNesting,
		/// <summary>Invalid policy</summary>
		InvalidPolicy,
		/// <summary>Used for a purpose it is not permitted</summary>
		InvalidPurpose,
		/// <summary>An end-entity certificate used as a CA or the other way round</summary>
		InvalidRole,
		/// <summary>The signature cannot be verified</summary>
		InvalidSignature,
		/// <summary>The name does not match the server's</summary>
		NoCNMatch,
		/// <summary>A certificate in the chain has been revoked</summary>
		ParentRevoked,
		/// <summary>The revocation server is offline</summary>
		RevocationServerOffline,
		/// <summary>The certificate has been revoked</summary>
		Revoked,
		/// <summary>Revocation could not be checked</summary>
		RevocationFailure,
		/// <summary>The root is not trusted</summary>
		UntrustedRoot,
		/// <summary>The root is a test root</summary>
		UntrustedTestRoot,
		/// <summary>Not valid for the requested usage</summary>
		WrongUsage,
		/// <summary>Any other error</summary>
		OtherError,
		/// <summary>No revocation check was possible</summary>
		NoRevocationCheck,
		/// <summary>Used for a purpose other than the one its CA gave</summary>
		Critical
	}
}
