using System;
using System.IO;

/// <summary>
/// Helper class to parse a message out of a byte[]
/// </summary>
internal class DerReader
{
	private byte [] data;          // data to parse
	private int position;       // bytes parsed 

	/// <summary>
	///  Constructor
	///  
	///  @param buf byte[]   datastream to parse
	/// </summary>
	public DerReader(byte[] buf)
	{
		data = buf;
		position = 0;
	}

	/// <summary>
	/// Asserts the next byte is equal to the specified byte
	/// 
	/// @exception IOException if byte not as expected.
	/// </summary>
	public void ExpectByte(int a)
	{
		int next_a = ReadByte();
		if (next_a != a)
			throw new IOException("Assertion failed, next byte value is " + Convert.ToString(next_a, 16) + " instead of asserted "
				+ Convert.ToString(a, 16));
	}

	/// <summary>
	/// Returns a copy of all unread data - used for unknown data at the end of a packet
	/// that needs to be returned to the SFTP client.
	/// </summary>
	public byte[] ReadRemaining()
	{
		// Position is not advanced, so a later read sees the same bytes. An empty array comes back
		// once everything has been read.
		int len = data.Length - position;
		byte [] b = new byte[len];
		Array.Copy(data, position, b, 0, len);
		return b;
	}

	public int ReadByte()
	{
		return data[position++] & 0xFF;
	}

	public int PeekByte()
	{
		// Unlike ReadByte, running past the end is reported as an IOException rather than an index
		// error.
		if (position >= data.Length)
			throw new IOException("No more data available to peek");
		return data[position] & 0xFF;
	}

	public byte[] ReadLengthPrefixed()
	{
		int len = ReadLength();
		return ReadBytes(len);
	}

	/// <summary>
	/// Short form: a first byte below 0x80 is the length itself. Long form: the low seven bits
	/// count the big-endian length bytes that follow, e.g. 0x82 0x01 0x00 gives 256.
	/// </summary>
	public int ReadLength()
	{
		int v = data[position++] & 0xff;
		if ((v & 0x80) != 0)
		{
			int len = 0;
			for (int i = v & 0x7f; i > 0; i--)
			{
				len <<= 8;
				len |= data[position++] & 0xff;
			}
			return len;
		}
		return v;
	}

	internal byte[] ReadBytes(int length)
	{
		byte [] b = new byte[length];
		Array.Copy(data, position, b, 0, length);
		position += length;
		return b;
	}

	public bool HasMore()
	{
		return position < data.Length;
	}
}
