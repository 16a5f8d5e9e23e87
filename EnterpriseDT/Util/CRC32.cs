namespace EnterpriseDT.Util
{
	using System.IO;

	/// <summary>
	/// CRC-32 (the polynomial of zip and of the FTP XCRC command) of a file or part of one.
	/// </summary>
	public class CRC32
	{
		private static readonly uint[] table = MakeTable();

		private static uint[] MakeTable()
		{
			uint[] t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				t[n] = c;
			}
			return t;
		}

		/// <summary>
		/// CRC of <paramref name="length"/> bytes of the file from <paramref name="offset"/>;
		/// a length of -1 runs to the end of the file.
		/// </summary>
		public uint CalculateCRC(string path, long offset, int length)
		{
			uint crc = 0xFFFFFFFF;
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				stream.Seek(offset, SeekOrigin.Begin);
				long remaining = length < 0 ? long.MaxValue : length;
				byte[] buffer = new byte[65536];
				int count;
				while (remaining > 0 && (count = stream.Read(buffer, 0, (int)System.Math.Min(buffer.Length, remaining))) > 0)
				{
					for (int i = 0; i < count; i++)
						crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
					remaining -= count;
				}
			}
			return crc ^ 0xFFFFFFFF;
		}
	}
}
