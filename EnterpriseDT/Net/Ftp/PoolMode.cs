namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Which connection a queued task runs on.
	/// </summary>
	public enum PoolMode
	{
		/// <summary>Any connection in the pool</summary>
		Automatic,
		/// <summary>The main connection</summary>
		UseMainConnection,
		/// <summary>A pooled connection, keeping the main one free</summary>
		ReserveMainConnection
	}
}
