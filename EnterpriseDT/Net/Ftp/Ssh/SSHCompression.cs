namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Which way a compression stream works
	/// </summary>
	public enum CompressionType
	{
		DEFLATER,
		INFLATER
	}

	/// <summary>
	/// Compression of packet payloads; one instance serves one direction
	/// </summary>
	internal interface SSHCompression
	{
		void Init(CompressionType type, int level);
		byte[] Compress(byte[] buffer);
		byte[] Uncompress(byte[] buffer);
	}
}
