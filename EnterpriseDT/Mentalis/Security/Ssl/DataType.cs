namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// The kind of bytes queued for sending.
	/// </summary>
	internal enum DataType
	{
		/// <summary>The application's data, encrypted when it is sent</summary>
		ApplicationData,
		/// <summary>Records the protocol made (handshake, alerts)</summary>
		ProtocolData
	}
}
