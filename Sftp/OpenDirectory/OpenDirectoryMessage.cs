using System;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;

namespace Sftp.OpenDirectory 
{
#pragma warning disable 1591
  /// <summary>
  /// SFTP opendir. <BR/>
  /// <CODE><PRE>
  /// byte      SSH_FXP_OPENDIR
  /// uint32    request-id
  /// string    path
  /// </PRE></CODE>
  /// </summary>
  class OpenDirectoryMessage : SFTPMessage
  {
	/// <summary>
    /// Path of the directory to open.
	/// </summary>
	private string path;

	/// <summary>
    /// Encoding used for path name
	/// </summary>
	private Encoding encoding;

	/// <summary>
    /// Name of this SFTP message.
	/// </summary>
    /// <returns> the SFTP message name.
    /// </returns>
	internal override string Name
	{
		get
		{
			return "SSH_FXP_OPENDIR";
		}
	}
	
	/// <summary>
    /// Getter for the path name.
	/// </summary>
	internal string GetPath()
  {
		return path;
	}

	/// <summary>
	/// SSH_FXP_OPENDIR constructor.
	/// </summary>
    /// <param name="">
    /// id the request ID.
    /// </param>
    /// <param name="">
    /// path the path to the directory to list.
    /// </param>
    /// <param name="">
    /// encoding Character encoding used for path name
	/// </param>
    public OpenDirectoryMessage(uint id, string path, Encoding encoding) 
    	: base(11)
    {
		  SetRequestId(id);
		  this.path = path;
		  this.encoding = encoding;
	}

	/// <summary>
    /// Construct an SSH_FXP_OPENDIR from the reader.
    /// </summary>
    /// <param name="">
    /// reader the SSH datagram reader.
    /// </param>
    /// <param name="">
    /// length the length of this object.
    /// </param>
    /// <param name="">
    /// encoding The character encoding used on path names
	/// </param>
	internal OpenDirectoryMessage(SSHDataReader reader,
							int length,
                            Encoding encoding)
		: base(11, length)
	{
		SetRequestId(reader.ReadUInt32());
		this.encoding = encoding;
		// The path is decoded with the encoding given, which defaults to UTF-8 in the shorter
		// constructor.
		path = encoding.GetString(reader.ReadString());
	}

    /// <summary>
    /// Defaults the encoding to UTF-8.
    /// </summary>
	internal OpenDirectoryMessage(SSHDataReader reader, int length)
		: this(reader, length, Encoding.UTF8) {} 

	/// <summary>
    /// Return the SFTPMessage as a byte[].  The byte array is correctly
    /// formatted for SFTP transport.
	/// </summary>
	internal override byte[] ToBytes()
	{
        PacketWriter buf = new PacketWriter();
		  byte[] path = encoding.GetBytes(this.path);
      // 1 type byte, 4 for the request id and 4 for the path length, then the encoded path; a
      // 12-byte path gives 21.
      buf.Write(9 + path.Length);
		  buf.WriteByte(GetMessageType());
		  buf.Write(GetRequestId());
		  buf.WriteAsString(path);
		  return buf.ToByteArray();
    }
    
    /// <summary>
    /// Print out with correlation id and path.
    /// </summary>
    public override string ToString()
    {
    	StringBuilder sb = new StringBuilder(base.ToString());
    	sb.Append(System.Environment.NewLine).Append("path=").Append(path);
    	return sb.ToString();
    }
  }
}
