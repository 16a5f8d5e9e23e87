namespace EnterpriseDT.Util.License
{
	/// <summary>
	/// The products a licence key can be issued for.
	/// </summary>
	public enum NorremexProduct
	{
		/// <summary>PRO edition</summary>
		NorremexFTPnetPRO = 0,
		/// <summary>Express edition</summary>
		NorremexFTPnetExpress,
		/// <summary>Compact edition</summary>
		NorremexFTPnetCompact
	}
}
