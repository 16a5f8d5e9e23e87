namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// Byte helpers shared by the protocol classes
	/// </summary>
	internal class SSHUtil
	{
		/// <summary>
		/// Writes value big-endian into dst at pos
		/// </summary>
		public static void WriteIntToByteArray(byte[] dst, int pos, int value)
		{
			dst[pos] = (byte)(value >> 24);
			dst[pos + 1] = (byte)(value >> 16);
			dst[pos + 2] = (byte)(value >> 8);
			dst[pos + 3] = (byte)value;
		}

		public static void WriteIntToByteArray(byte[] dst, int pos, uint value)
		{
			WriteIntToByteArray(dst, pos, (int)value);
		}

		/// <summary>
		/// Reads a big-endian int from src at pos
		/// </summary>
		public static int ReadInt32(byte[] src, int pos)
		{
			return (src[pos] << 24) | (src[pos + 1] << 16) | (src[pos + 2] << 8) | src[pos + 3];
		}
	}
}
