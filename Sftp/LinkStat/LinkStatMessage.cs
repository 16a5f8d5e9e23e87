using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;
using EnterpriseDT.Net.Ftp.Ssh;

namespace Sftp.LinkStat 
{

#pragma warning disable 1591
/// <summary>
/// SFTP lstat. <BR/>
/// <CODE><PRE> byte      SSH_FXP_LSTAT
/// uint32    request-id
/// string    path
/// </PRE></CODE>
/// </summary>
class LinkStatMessage : SFTPMessage
{
	/// <summary>
    /// the path to be queried.
	/// </summary>
	private string path;

	/// <summary>
    /// Getter for the name of the message.
	/// </summary>
    /// <returns> the SFTP message name.
	/// </returns>
	internal override string Name
	{
		get
		{
			return "SSH_FXP_LSTAT";
		}
	}

    /// <summary>
    /// Getter for the path name.
    /// </summary>
    /// <returns> path to be queried.
    /// </returns>
    internal string GetPath() {
        return path;
    }

    /// <summary>
    /// Constructor used for creating and reading client messages.
    /// </summary>
    /// <param name="">
    /// id for this exchange.
    /// </param>
    /// <param name="">
    /// path path to be queried.
    /// </param>
    internal LinkStatMessage(uint id, string path)
    	: base(7)
    {
    	SetRequestId(id);
    	this.path = path;
    }

    /// <summary>
    /// Constructor for the LSTAT command from the reader.
    /// </summary>
    /// <param name="">
    /// reader SFTP reader.
    /// </param>
    /// <param name="">
    /// length length of this object.
    /// </param>
    internal LinkStatMessage(SSHDataReader reader, int length)
    	: base(7, length)
    {
    	SetRequestId(reader.ReadUInt32());
    	// This reader always decodes the path as UTF-8, with no encoding parameter like the other
    	// path messages.
    	path = System.Text.Encoding.UTF8.GetString(reader.ReadString());
    }

    /// <summary>
    /// Return the SFTPMessage as a byte[]. The byte array
    /// is correctly formatted for SFTP transport.
    /// </summary>
	internal override byte[] ToBytes()
    {
    	PacketWriter buf = new PacketWriter();
        byte[] bPath = System.Text.Encoding.UTF8.GetBytes(path);
        // The length is taken from the UTF-8 byte count, not the string length, so a path with
        // multi-byte characters still gets a correct prefix; for a 4-byte path it is 17.
        buf.Write(9 + bPath.Length);
		buf.WriteByte(GetMessageType());
		buf.Write(GetRequestId());
		buf.WriteAsString(bPath);
		return buf.ToByteArray();
    }

    /// <summary>
    /// Print out with type and correlation id.
    /// </summary>
    public override string ToString()
    {
    	System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
    	sb.Append(System.Environment.NewLine).Append("path=").Append(path);
    	return sb.ToString();
    }
}
}
