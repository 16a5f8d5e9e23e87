using System;

using EnterpriseDT.Net.Ftp.Ssh;

/// <summary>
/// Wrapper for SSH_FXP_DATA messages
/// </summary>
internal class SftpDataMessage: SFTPMessage
{
	private byte [] messageData;
	private int dataLength;


	/// <summary>
	/// <see cref="SFTPMessage.Name"/>
	/// </summary>
	internal override string Name 
	{
		get { return "SSH_FXP_DATA"; }
	}

	internal byte[] GetData()
	{
		return messageData;
	}

	internal int GetDataLength()
	{
		return dataLength;
	}

	/// <summary>
	/// Constructor
	///  
	/// @param id message id
	/// @param msg  hold a packet buffer
	/// </summary>
	public SftpDataMessage(uint id, byte[] msg, int datalen):
		base(SSH_FXP_DATA) 
	{
		SetId(id);
		messageData = msg;
		dataLength = datalen;
	}

	/// <summary>
	/// Constructor
	/// 
	/// @param msg  hold a packet buffer
	/// </summary>
	public SftpDataMessage(EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader dr, int dataLen) : 
		base(SSH_FXP_DATA, dataLen) 
	{
		SetId(dr.ReadUInt32());
		messageData = dr.ReadString();
		// For a parsed message the length always equals the size of the buffer read.
		dataLength = messageData.Length;
	}

	/// <summary>
	/// <see cref="SFTPMessage.ToBytes"/>
	/// </summary>
	internal override byte[] ToBytes()
	{
		// Layout: 4-byte length, type byte, 4-byte id, 4-byte data length, then the data. 100 data
		// bytes give a 113-byte array whose leading length is 109.
		byte[] data = new byte[4 + 9 + dataLength];

		// insert length of data block first
		int offset = 0;
		ByteWriter.WriteInt(data, offset, 9 + dataLength);
		offset += 4;

		// now the message
		data[offset++] = (byte)GetMessageType();
		ByteWriter.WriteUInt(data, offset, GetId());
		offset += 4;
		ByteWriter.WriteInt(data, offset, dataLength);
		offset += 4;
		// messageData must hold at least dataLength bytes, and any bytes beyond that are not sent.
		Buffer.BlockCopy(messageData, 0, data, offset, dataLength);

		return data;
	}

	/// <summary>
	/// Dump to string
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
		sb.Append(Environment.NewLine).Append("datalen=").Append(dataLength);
		return sb.ToString();
	}
}
