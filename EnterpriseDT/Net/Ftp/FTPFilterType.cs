namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// How the files of a multiple operation or synchronisation are chosen.
	/// </summary>
	public enum FTPFilterType
	{
		/// <summary>By a wildcard pattern</summary>
		Wildcard,
		/// <summary>By a regular expression</summary>
		RegularExpression,
		/// <summary>By a FileFilter callback</summary>
		Callback
	}
}
