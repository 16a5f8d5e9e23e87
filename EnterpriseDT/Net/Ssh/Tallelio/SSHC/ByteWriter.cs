namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// Writes big-endian integers into byte arrays, and holds the version line of the last
	/// server connected to
	/// </summary>
	internal class ByteWriter
	{
		private static string serverVersion;

		internal static void SetServerVersion(string version)
		{
			serverVersion = version;
		}

		internal static void WriteInt32(byte[] buffer, int offset, int value)
		{
			SSHUtil.WriteIntToByteArray(buffer, offset, value);
		}

		internal static void WriteUInt32(byte[] buffer, int offset, uint value)
		{
			SSHUtil.WriteIntToByteArray(buffer, offset, value);
		}
	}
}
