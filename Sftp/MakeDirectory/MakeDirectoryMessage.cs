using System;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;

namespace Sftp.MakeDirectory
{
  /// <summary>
  /// SFTP mkdir. <BR/>
  /// <CODE><PRE>
  ///   byte      SSH_FXP_MKDIR
  ///   uint32    request-id
  ///   string    path
  ///   ATTRS     attrs
  /// </PRE></CODE>
  /// </summary>
  class MakeDirectoryMessage : SFTPMessage
  {
    /// <summary>
    /// the FXP_MKDIR path name.
    /// </summary>
    private string path;
    /// <summary>
    /// the FXP_MKDIR attributes.
    /// </summary>
    private FileAttributeSet attributes;
    /// <summary>
    /// character encoding used in path name
    /// </summary>
    private Encoding encoding;

    /// <summary>
    /// Name of this message.
    /// </summary>
    internal override string Name
    {
      get
      {
        return "SSH_FXP_MKDIR";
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
    /// Getter for the attribute.
    /// </summary>
    internal FileAttributeSet GetAttributes()
    {
      return attributes;
    }

    /// <summary>
    /// Constructor used for creating client messages.
    /// </summary>
    /// <param name="">
    /// id the correlation id.
    /// </param>
    /// <param name="">
    /// path the directory to be created.
    /// </param>
    /// <param name="">
    /// attributes file attributes.
    /// </param>
    public MakeDirectoryMessage(
        uint id, string path, FileAttributeSet attributes, Encoding
        encoding
    )
      : base(14)
    {
      SetRequestId(id);
      this.path = path;
      this.attributes = attributes;
      this.encoding = encoding;
    }

    /// <summary>
    /// Constructor for the SSH_FXP_MKDIR.
    /// </summary>
    /// <param name="">
    /// reader SFTP reader
    /// </param>
    /// <param name="">
    /// length length of this object.
    /// </param>
    /// <param name="">
    /// encoding character encoding used in path name
    /// </param>
    internal MakeDirectoryMessage(
        SSHDataReader reader, int length, Encoding
        encoding
    )
      : base(14, length)
    {
      SetRequestId(reader.ReadUInt32());
      this.encoding = encoding;
      // The path is decoded before the attributes because that is their order on the wire.
      path = encoding.GetString(reader.ReadString());
      attributes = new FileAttributeSet(reader);
    }

    /// <summary>
    /// Defaults the encoding to UTF-8.
    /// </summary>
    internal MakeDirectoryMessage(
      SSHDataReader reader, int length)
      : this(reader, length, Encoding.UTF8)
    {
    }

    /// <summary>
    /// Return the SFTPMessage as a byte[].  The byte array
    /// is correctly formatted for SFTP transport.
    /// </summary>
    internal override byte[] ToBytes()
    {
      PacketWriter buf = new PacketWriter();
      byte[] path = encoding.GetBytes(this.path);
      // Unlike the open message, there is no null check here, so attributes must be given when
      // sending.
      byte[] a = attributes.ToByteArray();
      // No 4 is added for flags since mkdir carries only the path string and the attributes: 9 +
      // path bytes + attribute bytes.
      buf.Write(9 + path.Length + a.Length);
      buf.WriteByte(GetMessageType());
      buf.Write(GetRequestId());
      buf.WriteAsString(path);
      buf.Write(a);
      return buf.ToByteArray();
    }

    /// <summary>
    /// Print out with types and correlation id.
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(base.ToString());
      sb.Append(System.Environment.NewLine).Append("path=").Append(path);
      // ToString also needs non-null attributes.
      sb.Append(System.Environment.NewLine).Append("attributes=")
          .Append(attributes.ToString());
      return sb.ToString();
    }
  }
}
