using System;
using System.IO;
using System.Text;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
/// <summary>
/// A Stream-based class that knows all about types to be written in SSH v2 protocols
/// similar to .NETs BinaryWriter, only it's big-endian and knows about strings and blocks
/// </summary>
public abstract class SSHDataWriter : IDisposable {

	protected MemoryStream buffer;

	public abstract void Write(EnterpriseDT.Util.BigInteger value);

	/// <summary>
	/// Initializes a new instance of the <see cref="T:PacketWriter"/> class.
	/// </summary>
	public SSHDataWriter() {
		// The default starting capacity is 512 bytes; the stream grows as needed.
		buffer=new MemoryStream(512);
	}
	/// <summary>
	/// Initializes a new instance of the <see cref="T:PacketWriter"/> class.
	/// </summary>
	/// <param name="size">Estimated initial archive size in bytes.</param>
	public SSHDataWriter(int size) {
		buffer=new MemoryStream(size);
	}
	/// <summary>
	/// Releases all resources used by this <see cref="T:PacketWriter"/>.
	/// </summary>
	public void Dispose() {
    	// The buffer is nulled, so a second Dispose does nothing and any later write throws.
    	if (buffer != null) {
    		buffer.Close();
			buffer = null;
    	}		
	} 
	/// <summary>
	/// Discards everything written so far.
	/// </summary>
	public void Reset() {
		// Position is reset first so writing restarts at offset 0 of the truncated stream.
		buffer.Position=0;
		buffer.SetLength(0);
	}
	/// <summary>
	/// Gets the contents so far as a byte array. You can continue to write after calling this.
	/// </summary>
	public byte[] ToByteArray() { return buffer.ToArray(); }
	/// <summary>
	/// The current archive size in bytes.
	/// </summary>
    public long GetLength() { return buffer.Length; }

	public void Write(byte[] bytes) {
		buffer.Write(bytes,0,bytes.Length);	
	}
	public void Write(byte[] bytes,int index,int len) {
		buffer.Write(bytes,index,len);		
	}
	public void Write(byte value) {
		buffer.WriteByte(value);
	}
	public void Write(bool value) { 
		buffer.WriteByte((byte)(value ? 1 : 0));
	}
	public void Write(int value) {
		// Negative values go out as two's complement, e.g. -1 becomes FF FF FF FF.
		Write((uint)value);
	}
	
	public void Write(uint value) {
		// The most significant byte goes first: 0x12345678 is written as 12 34 56 78.
		uint tmp=value & 0xFF000000;
		tmp >>=24;
		buffer.WriteByte((byte)tmp);
		tmp=value & 0x00FF0000;
		tmp >>=16;
		buffer.WriteByte((byte)tmp);
		tmp=value & 0x0000FF00;
		tmp >>=8;
		buffer.WriteByte((byte)tmp);
		tmp=value & 0x000000FF;
		buffer.WriteByte((byte)tmp);
	}

	public void Write(long value) {
		byte [] ba=new byte[8];
		// The BigInteger bytes are right-aligned in an 8-byte zeroed block, so unused leading
		// bytes stay 0.
		byte [] bn=new EnterpriseDT.Util.BigInteger(value).getBytes();
		//move into place
		Buffer.BlockCopy(bn,0,ba,ba.Length-bn.Length,bn.Length);
		Write(ba);		
	}
	/// <summary>
	/// Writes a string (as UTF8)
	/// </summary>
	/// <param name="s">The string</param>
	public void Write(string s) {
		WriteAsString(Encoding.UTF8.GetBytes(s));
	}
	/// <summary>
	/// Writes a string (as a byte block)
	/// </summary>
	/// <param name="bytes">The bytes</param>
	public void WriteAsString(byte[] bytes) {
		// An empty array writes only the 4-byte length 0.
		Write(bytes.Length);
		if (bytes.Length!=0)
			Write(bytes);
	}
	public void WriteAsString(byte[] bytes,int index, int len) {
		// index and len are not checked here, and len is written even when it is 0.
		Write(len);
		if (len>0)
			Write(bytes,index,len);		
	}
}
}
