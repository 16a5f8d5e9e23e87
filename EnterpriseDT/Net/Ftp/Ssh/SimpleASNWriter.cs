/*
 * Builds a byte sequence in a memory stream. WriteData writes a length header before the bytes,
 * WriteByte and WriteRawData append without a header, and ToByteArray returns everything written
 * so far.
 */
using System.IO;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// SimpleASNWriter.cs -- SSH simple ASN structure writer
	/// </summary>
	internal class SimpleASNWriter
	{
		private MemoryStream data;
		
		public SimpleASNWriter() 
		{
			data = new MemoryStream();
		}
		
		public void WriteByte(int b)
		{
			data.WriteByte((byte) b);
		}
		
		public void WriteData(byte[] b)
		{
			WriteLength(b.Length);
			data.Write(b, 0, b.Length);
		}
		
		public void WriteRawData(byte[] b)
		{
			data.Write(b, 0, b.Length);
		}

		/// <summary>
		/// Lengths below 128 take one byte. Larger lengths write 0x80 plus the count of length
		/// bytes, then the length big-endian in as few bytes as fit. For example, 300 (0x012C) is
		/// written as 0x82, 0x01, 0x2C.
		/// </summary>
		public void WriteLength(int length) 
		{
			if (length < 128)
			{
				data.WriteByte((byte)length);
			}
			else if (length < 0x100)
			{
				data.WriteByte((byte)(0x80 | 1));
				data.WriteByte((byte)length);
			}
			else if (length < 0x10000)
			{
				data.WriteByte((byte)(0x80 | 2));
				data.WriteByte((byte)(length >> 8));
				data.WriteByte((byte)(length));
			}
			else if (length < 0x1000000)
			{
				data.WriteByte((byte)(0x80 | 3));
				data.WriteByte((byte)(length >> 16));
				data.WriteByte((byte)(length >> 8));
				data.WriteByte((byte)(length));
			}
			else 
			{
				data.WriteByte((byte)(0x80 | 4));
				data.WriteByte((byte)(length >> 24));
				data.WriteByte((byte)(length >> 16));
				data.WriteByte((byte)(length >> 8));
				data.WriteByte((byte)(length));
			}
		}

		public byte[] ToByteArray()
		{
			return data.ToArray();
		}
	}
}
