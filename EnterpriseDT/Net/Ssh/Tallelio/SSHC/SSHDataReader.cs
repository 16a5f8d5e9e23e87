using System;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// Reads SSH wire types (big-endian integers, length-prefixed strings, mpints) from a byte
	/// array, moving forward through it.
	/// </summary>
	public class SSHDataReader
	{
		protected byte[] _data;
		protected int _offset;
		protected int _limit;

		public SSHDataReader(byte[] image)
			: this(image, 0, image.Length)
		{
		}

		public SSHDataReader(byte[] image, int offset, int length)
		{
			_data = image;
			_offset = offset;
			_limit = offset + length;
		}

		/// <summary>
		/// Number of bytes not yet read
		/// </summary>
		public int Available
		{
			get { return _limit - _offset; }
		}

		public byte ReadByte()
		{
			if (_offset >= _limit)
				throw new SSHException("Unexpected end of data");
			return _data[_offset++];
		}

		public bool ReadBool()
		{
			return ReadByte() != 0;
		}

		public int ReadInt32()
		{
			return (int)ReadUInt32();
		}

		public uint ReadUInt32()
		{
			if (Available < 4)
				throw new SSHException("Unexpected end of data");
			uint ret = ((uint)_data[_offset] << 24) | ((uint)_data[_offset + 1] << 16)
				| ((uint)_data[_offset + 2] << 8) | _data[_offset + 3];
			_offset += 4;
			return ret;
		}

		public long ReadInt64()
		{
			ulong high = ReadUInt32();
			ulong low = ReadUInt32();
			return (long)((high << 32) | low);
		}

		/// <summary>
		/// Reads a length-prefixed string as raw bytes
		/// </summary>
		public byte[] ReadString()
		{
			int length = ReadInt32();
			return Read(length);
		}

		public byte[] Read(int length)
		{
			if (length < 0 || length > Available)
				throw new SSHException("Unexpected end of data (wanted " + length + " bytes)");
			byte[] image = new byte[length];
			Buffer.BlockCopy(_data, _offset, image, 0, length);
			_offset += length;
			return image;
		}

		/// <summary>
		/// Reads a multiple precision integer: a length-prefixed big-endian two's complement
		/// value, which for SSH's non-negative values is the unsigned magnitude
		/// </summary>
		public virtual BigInteger ReadMPInt()
		{
			return new BigInteger(ReadString());
		}
	}
}
