using System.IO;

/// <summary>
/// Helper class to help with the writing of SFTP binary structures
/// </summary>
internal class DerWriter
{
	private MemoryStream stream;

	/// <summary>
	/// Default constructor
	/// </summary>
	public DerWriter() 
	{
		stream = new MemoryStream();
	}

	/// <summary>
	/// Writes a byte to the stream
	/// 
	/// @param b byte to write
	/// 
	/// @exception IOException if an error writing the byte
	/// </summary>
	public void WriteByte(int a)
	{
		stream.WriteByte((byte) a);	
	}

	/// <summary>
	/// Writes a byte array to the stream
	/// 
	/// @param b    byte array to write
	/// 
	/// @exception IOException if an error writing the byte
	/// </summary>
	public void WriteLengthPrefixed(byte[] a)
	{
		WriteLength(a.Length);
		// The prefix goes first so the reader can find where the field ends.
		stream.Write(a, 0, a.Length);
	}

	/// <summary>
	/// Writes a raw byte array to the stream, i.e. with no length
	/// prefix as with WriteLengthPrefixed
	/// 
	/// @param b    byte array to write
	/// 
	/// @exception IOException if an error writing the byte
	/// </summary>
	public void WriteBytes(byte[] a)
	{
		// With no prefix, the reader must learn this field's size some other way.
		stream.Write(a, 0, a.Length);
	}

	/// <summary>
	/// Writes length in specified number of bytes
	/// 
	/// @param i    length to write
	/// 
	/// @exception IOException if an IO error writing data
	/// </summary>
	public void WriteLength(int a)
	{
		// Mirror of DerReader.ReadLength, always picking the shortest form: 200 gives 0x81 0xC8,
		// 300 gives 0x82 0x01 0x2C.
		if (a < 0x80)
		{
			stream.WriteByte((byte)a);
			return;
		}
		if (a < 0x100)
		{
			stream.WriteByte(0x81);
			stream.WriteByte((byte)a);
			return;
		}
		if (a < 0x10000)
		{
			stream.WriteByte(0x82);
			stream.WriteByte((byte)(a >> 8));
			stream.WriteByte((byte)a);
			return;
		}
		if (a < 0x1000000)
		{
			stream.WriteByte(0x83);
			stream.WriteByte((byte)(a >> 16));
			stream.WriteByte((byte)(a >> 8));
			stream.WriteByte((byte)a);
		} 
		else
		{
			// Four length bytes cover the rest of the int range, so the first byte is never above
			// 0x84.
			stream.WriteByte(0x84);
			stream.WriteByte((byte)(a >> 24));
			stream.WriteByte((byte)(a >> 16));
			stream.WriteByte((byte)(a >> 8));
			stream.WriteByte((byte)a);
		}	
	}

	/// <summary>
	/// Returns the data stream
	/// 
	/// @return the converted contents of the stream 
	/// </summary>
	public byte[] ToArray()
	{
		return stream.ToArray();
	}
}
