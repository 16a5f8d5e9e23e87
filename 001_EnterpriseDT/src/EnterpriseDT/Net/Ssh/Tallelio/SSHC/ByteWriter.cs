namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// Writes big-endian integers into byte arrays, and holds the version line of the last
	/// server connected to
	/// </summary>
	internal class ByteWriter
	{
		private static string serverVersion;

		internal static string ServerVersion
		{
			get { return serverVersion; }
		}

		internal static void SetServerVersion(string version)
		{
			serverVersion = version;
		}

		internal static void WriteInt32(byte[] buffer, int offset, int value)
		{
			WriteUInt32(buffer, offset, (uint)value);
		}

		internal static void WriteUInt32(byte[] buffer, int offset, uint value)
		{
			buffer[offset] = (byte)(value >> 24);
			buffer[offset + 1] = (byte)(value >> 16);
			buffer[offset + 2] = (byte)(value >> 8);
			buffer[offset + 3] = (byte)value;
		}
	}
}
