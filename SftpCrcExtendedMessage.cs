using System;
using System.Text;

/// <summary>
/// Wrapper for SSH_FXP_EXTENDED checksum messages
/// </summary>
internal class SftpCrcExtendedMessage : IdentityErrorBase
{
	private string fileHandle;
	private long offset;
	private int length;

	internal string GetFileHandle()
	{
		return fileHandle;
	}

	internal long GetOffset()
	{
		return offset;
	}

	/// <summary>
	/// Here Length is the number of bytes to checksum, as given to the constructor.
	/// </summary>
	internal override int Length
	{
		get
		{
			return length;
		}
	}

	/// <summary>
	/// Constructor
	///  
	/// @param id		 message id
	/// @param filename	 remote filename
	/// @param startIdx	 starting index
	/// @param length	 bytes to read
	/// </summary>
	public SftpCrcExtendedMessage(uint id, string filename, long startIdx, int length) :
		base(id, CrcPrefix + DomainSuffix)
	{
		// This holds the filename argument, which ToBytes sends as UTF-8 text.
		fileHandle = filename;
		offset = startIdx;
		this.length = length;
	}

	/// <summary>
	/// <see cref="SFTPMessage.ToBytes()"/>
	/// </summary>
	internal override byte[] ToBytes()
	{
		var w = new Ssh2PacketWriting.PacketWriter();
		byte[] er = System.Text.Encoding.UTF8.GetBytes(GetRequestName());
		byte[] fn = System.Text.Encoding.UTF8.GetBytes(GetFileHandle());
		// After the two strings come an 8-byte offset and a 4-byte length. A 20-byte name and a
		// 10-byte filename give 9 + 20 + 4 + 10 + 8 + 4 = 55.
		w.WriteInt(9 + er.Length + 4 + fn.Length
			+ 8 + 4); // start & length
		w.WriteByte(GetMessageType());
		w.WriteUInt(GetId()); // id
		w.WriteLengthPrefixed(er);
		w.WriteLengthPrefixed(fn);
		// The offset is written as 8 bytes so it can reach past 4 GB, while the length stays at 4
		// bytes.
		w.WriteInt64(offset);
		w.WriteInt(length);
		return w.ToArray();
	}

	/// <summary>
	/// Dump to string
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
		sb.Append(Environment.NewLine).Append("args=").Append(GetFileHandle());
		sb.Append(",offset=").Append(offset).Append(",len=").Append(length);
		return sb.ToString();
	}

	internal static string CrcPrefix = "crc";
}
