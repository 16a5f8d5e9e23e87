using System;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;

namespace Sftp.FileStat 
{

#pragma warning disable 1591
/// <summary>
/// SFTP fstat. <BR/>
/// <CODE><PRE>
///  byte      SSH_FXP_FSTAT
///  uint32    request-id
///  string    handle
/// </PRE></CODE>
/// </summary>
class FileStatMessage : SFTPMessage
	{
  	private byte[] handle;

	/// <summary>
    /// Name of this SFTP message.
	/// </summary>
    /// <returns> the SFTP message name.
    /// </returns>
	internal override string Name
	{
		get
		{
			return "SSH_FXP_FSTAT";
		}
	}

	/// <summary>
    /// Getter for the handle.
	/// </summary>
	internal byte[] GetHandle()
    {
		return handle;
	}

	/// <summary>
    /// Message constructor.
    /// Constructor for the SSH_FXP_FSTAT.
	/// </summary>
    /// <param name="">
    /// id the correlation id.
    /// </param>
    /// <param name="">
    /// handle the opaque handle of the file.
	/// </param>
    public FileStatMessage(uint id, byte[] handle)
    	: base(8)
   {
		SetRequestId( id);
    	this.handle = handle;
  }

  /// <summary>
  /// Constructor from the reader.
    /// </summary>
	/// <param name="">
    /// reader SFTP reader
    /// </param>
	/// <param name="">
    /// length the length of this object.
	/// </param>
    public FileStatMessage(SSHDataReader reader, int length)
    	: base(8, length)
    {
		// The request id is read before the handle to match the wire order shown above.
		SetRequestId(reader.ReadUInt32());
    	handle = reader.ReadString();
  }

  /// <summary>
  /// Return the SFTPMessage as a byte[].  The byte array is correctly
    /// formatted for SFTP transport.
    /// </summary>
	internal override byte[] ToBytes()
	{
        PacketWriter buf = new PacketWriter();
		// Same layout as a handle reply: 1 type byte, 4 for the request id, 4 for the handle
		// length, then the handle, so a null handle cannot be sent.
		buf.Write(9 + handle.Length);
		buf.WriteByte(GetMessageType());
		buf.Write(GetRequestId());
    	buf.WriteAsString(handle);
    	return buf.ToByteArray();
  }

  /// <summary>
  /// Print out with types and correlation id.
  /// </summary>
  public override string ToString()
  {
   	System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
   	sb.Append(System.Environment.NewLine).Append("handle=").Append(HandleFormatter.ToHex(handle));
		return sb.ToString();
  }
}
}
