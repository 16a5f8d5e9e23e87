namespace EnterpriseDT.Net.Ftp.Ssl
{
	/// <summary>
	/// Protection of the data channel, as set by the PROT command.
	/// </summary>
	public enum SSLFTPDataProtectionType
	{
		/// <summary>PROT C: data is sent in plaintext</summary>
		Clear,
		/// <summary>PROT P: data is sent over SSL/TLS</summary>
		Private
	}
}
