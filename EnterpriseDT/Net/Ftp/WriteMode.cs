namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// How a transfer writes to an existing destination file.
	/// </summary>
	public enum WriteMode
	{
		/// <summary>Replace the file</summary>
		Overwrite,
		/// <summary>Add to the end of the file</summary>
		Append,
		/// <summary>Continue a partial transfer from the destination's size</summary>
		Resume
	}
}
