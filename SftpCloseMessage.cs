using System;

using EnterpriseDT.Net.Ftp.Ssh;

/// <summary>
/// Wrapper for SSH_FXP_CLOSE messages
/// </summary>
internal class SftpCloseMessage: SFTPMessage
{
	private byte [] handle;

	/// <summary>
	/// <see cref="SFTPMessage.Name"/>
	/// </summary>
	internal override string Name 
	{
		get { return "SSH_FXP_CLOSE"; }
	}

	internal byte[] GetHandle()
	{
		return handle;
	}

	/// <summary>
	/// Constructor
	///  
	/// @param id message id
	/// @param handle file handle
	/// </summary>
	public SftpCloseMessage(uint id, byte[] handle) : 
		base(SSH_FXP_CLOSE) 
	{
		SetId(id);
		this.handle = handle;		
	}

	/// <summary>
	/// Constructor
	/// 
	/// @param msg  hold a packet buffer
	/// </summary>
	public SftpCloseMessage(EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader dr, int dataLen) : 
		base(SSH_FXP_CLOSE, dataLen) 
	{
		SetId(dr.ReadUInt32());
		// The handle is kept as opaque bytes, not decoded as text.
		handle = dr.ReadString();			
	}


	/// <summary>
	/// <see cref="SFTPMessage.ToBytes"/>
	/// </summary>
	internal override byte[] ToBytes()
	{
		var w = new Ssh2PacketWriting.PacketWriter();
		// The 9 counts the type byte, the 4-byte id and the handle's 4-byte length field, so an
		// 8-byte handle gives 17.
		w.WriteInt(9 + handle.Length);
		w.WriteByte(GetMessageType());
		w.WriteUInt(GetId()); // id
		w.WriteLengthPrefixed(handle);
		return w.ToArray();
	}

	/// <summary>
	/// Dump to string
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
		sb.Append(Environment.NewLine).Append("handle=")
			.Append(HandleFormatter.Format(handle));
		return sb.ToString(); 
	}

}
