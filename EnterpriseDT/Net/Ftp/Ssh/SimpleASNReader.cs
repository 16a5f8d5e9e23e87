using System;
using System.IO;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// SimpleASNReader.cs -- SSH simple ASN structure reader
	/// </summary>
	internal class SimpleASNReader
	{
		private byte[] data;
		private int offset;
		
		/// <summary>
		/// Constructor for the SimpleASNReader.
		/// </summary>
		public SimpleASNReader(byte[] data)
		{
			this.data = data;
			offset = 0;
		}
		
		/// <summary>
		/// Asserts
		/// </summary>
		public void AssertByte(int b)
		{
			int value = this.GetByte();
			
			if (value != b)
			{
				throw new IOException("Assertion failed, next byte value is "
					+ Convert.ToString(value,16) + " instead of asserted "
					+ Convert.ToString(b, 16));
			}
		}
		
		/// <summary>
		/// Gets the remaining bytes in data.
		/// </summary>
		public byte[] GetBytes()
		{
			int length = data.Length - offset;
			byte[] bytes = new byte[length];
			Array.Copy(data, offset, bytes, 0, length);
			return bytes;
		}
		
		public int GetByte()
		{
			// Masking with 0xff returns the byte as 0 to 255.
			return data[offset++] & 0xff;
		}
		
		/// <summary>
		/// Allows to pick up the next byte without increasing the offset.
		/// </summary>
		public int PeekByte()
		{
			if (!(offset < data.Length)) {
				throw new IOException("No more data available to peek");
			}
			
			return data[offset] & 0xff;
		}
		
		/// <summary>
		/// Reads the next nsigned bytes of length predefined by Length(),
		/// and increments the offset.
		/// </summary>
		public byte[] GetData()
		{
			int length = Length();
			return GetData(length);
		}

		/// <summary>
		/// Reads the next unsigned byte. If its MSB is set, its lower 7 bits give
		/// the number of following bytes that hold the length.
		/// </summary>
		public int Length()
		{
			// A first byte below 0x80 is the length itself. Otherwise its low 7 bits count how
			// many big-endian bytes follow, e.g. 0x82 0x01 0x00 gives 256.
			int length = data[offset++] & 0xff;
			if ((length & 0x80) != 0)
			{
				int tmp = 0;
				// More than 4 length bytes shift the earlier ones out of the int.
				for (int i = length & 0x7f; i > 0; i--)
				{
					tmp = tmp << 8;
					tmp = (tmp | data[offset++]);
				}
				return tmp;
			}
			return length;
		}
		
		/// <summary>
		/// Returns a byte array of size LENGTH. Increases the offset by LENGTH.
		/// </summary>
		internal byte[] GetData(int length)
		{
			// Copies the bytes and moves the offset past them.
			byte[] bytes = new byte[length];
			Array.Copy(data, offset, bytes, 0, length);
			offset += length;
			return bytes;
		}
		
		public bool HasMoreData()
		{
			return (offset < data.Length);
		}
	}
}
