namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// The SOCKS request commands.
	/// </summary>
	internal enum SocksCommand : byte
	{
		/// <summary>Connect to a server</summary>
		CONNECT = 1,
		/// <summary>Listen for a connection from a server</summary>
		BIND = 2
	}
}
