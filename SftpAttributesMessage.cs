using System;

using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

/// <summary>
/// Wrapper for SFTP_FXP_ATTRS messages
/// </summary>
internal class SftpAttributesMessage: SFTPMessage
{
	private FileAttributeSet attributes;
	  
	/// <summary>
	/// <see cref="SFTPMessage.Name"/>
	/// </summary>
	internal override string Name 
	{
		get { return "SSH_FXP_ATTRS"; }
	}

	internal FileAttributeSet GetAttributes()
	{
		return attributes;
	}

	/// <summary>
	/// Constructor
	///  
	/// @param dr reader holding the message data
	/// @param dataLen length of the message data
	/// </summary>
	public SftpAttributesMessage(EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader dr, int dataLen) : 
		base(SSH_FXP_ATTRS, dataLen) 
	{
		// The id is read first to match the wire order, and FileAttributeSet then reads its fields
		// from the same reader.
		SetId(dr.ReadUInt32());	
		attributes = new FileAttributeSet(dr);
	}

	/// <summary>
	/// Constructor
	/// 
	/// @param id message id
	/// @param d file attributes to store
	/// </summary>
	public SftpAttributesMessage(uint id, FileAttributeSet d) : 
		base(SSH_FXP_ATTRS) 
	{
		SetId(id);
		attributes = d;
	}

	/// <summary>
	/// <see cref="SFTPMessage.ToBytes"/>
	/// </summary>
	internal override byte[] ToBytes()
	{
		byte[] data = attributes.ToBytes();
		var mdw = new Ssh2PacketWriting.PacketWriter();
		// The leading length counts everything after itself: 1 type byte, 4 id bytes and the
		// attribute block, hence 5 + data.Length.
		mdw.WriteInt(5 + data.Length);
		mdw.WriteByte(SSH_FXP_ATTRS);
		mdw.WriteUInt(GetId()); // id
		mdw.WriteBytes(data);
		return mdw.ToArray();
	}


	/// <summary>
	/// Dump to string
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
		sb.Append(Environment.NewLine).Append("attributes=").Append(attributes.ToString());
		return sb.ToString(); 
	}
}
