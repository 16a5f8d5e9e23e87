using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;

namespace Sftp.OpenFile 
{
#pragma warning disable 1591
  /// <summary>
  /// SFTP Open.
  /// <CODE><PRE>	byte      SSH_FXP_OPEN
  ///  		uint32    request-id
  ///  		string    filename
  ///  		uint32    pflags
  ///  		ATTRS     attrs
  /// </PRE></CODE>
  /// </summary>
  class OpenFileMessage : SFTPMessage
  {
	/// <summary>
	/// Name of the resource we're trying to get a handle for.
	/// </summary>
	private string name;
	/// <summary>
	/// The POSIX flags for the file open.
	/// </summary>
	private int pflags;
	/// <summary>
	/// Attributes of the file.
	/// </summary>
	private FileAttributeSet attrs;

	/// <summary>
  /// The character encoding used for the file name
	/// </summary>
  private Encoding encoding;

	/// <summary>
    /// Getter for the message name.
	/// </summary>
	/// <returns> the SFTP message name.
	/// </returns>
	internal override string Name {
	  get {
		return "SSH_FXP_OPEN";
	  }
	}
	
	/// <summary>
	/// Getter for the file name.
	/// </summary>
	/// <returns> the name of the file.
  /// </returns>
	internal string GetPath()
  {
		return name;
	}
	
	/// <summary>
    /// Getter for the pflags.
	/// </summary>
	/// <returns> the open file flags.
	/// </returns>
	internal int GetFlags()
  {
		return pflags;
	}
	
	/// <summary>
    /// Getter for the file attributes.
	/// </summary>
	/// <returns> the file attributes
  /// </returns>
	internal FileAttributeSet GetAttributes()
  {
		return attrs;
	}

	/// <summary>
    /// Constructor for the SSH_FXP_OPEN.
	/// </summary>
	/// <param name="">
    /// id the request ID.
    /// </param>
	/// <param name="">
    /// name the path to the file.
    /// </param>
	/// <param name="">
    /// pflags A select set of bit flags used to modify the file open.
    /// </param>
	/// <param name="">
    /// attrs attributes for the resource creation
	/// </param>
	/// <param name="">
    /// encoding Character encoding used for the file name
	/// </param>
	public OpenFileMessage(uint id, string name, int pflags,
					 FileAttributeSet attrs,
					 Encoding encoding)
		: base(3)
	{
		  SetRequestId(id);
		  this.name = name;
		  this.pflags = pflags;
		  this.attrs = attrs;
		  this.encoding = encoding;
	}

	/// <summary>
    /// Constructor for reading the client message.
	/// </summary>
	/// <param name="">
    /// reader SFTP reader.
	/// </param>
	/// <param name="">
    /// length length of this object.
	/// </param>
	/// <param name="">
    /// encoding Character encoding used to read the file name
	/// </param>
	public OpenFileMessage(SSHDataReader reader, int length, Encoding encoding)
		: base(3, length)
	{
		SetRequestId(reader.ReadUInt32());
	  this.encoding = encoding;
		// The name bytes are decoded with the given encoding, so both sides must agree on it for
		// non-ASCII names.
		name = encoding.GetString(reader.ReadString());
		pflags = reader.ReadInt32();
		// The attributes are read last and take the rest of the fields from the same reader.
		attrs = new FileAttributeSet(reader);
	}

	/// <summary>
	/// Constructor for the SSH_FXP_OPEN.  Defaults to UTF-8 encoding.
    /// </summary>
    /// <param name="">
    /// reader the SFTP reader.
    /// </param>
	/// <param name="">
    /// length the length of this message.
    /// </param>
	internal OpenFileMessage(SSHDataReader reader, int length)
		: this(reader, length, Encoding.UTF8) {}

	/// <summary>
    /// Return the SFTPMessage as a byte[].  The byte array is correctly
    /// formatted for SFTP transport.
    /// </summary>
    internal override byte[] ToBytes() {
		PacketWriter buf = new PacketWriter();
		  byte[] path = encoding.GetBytes(name);
      // A null attribute set is sent as no attribute bytes at all.
      byte[] t = (attrs != null ? attrs.ToByteArray() : new byte[0]);
      // The extra 4 counts the flags word between the file name and the attributes; with a 10-byte
      // name and 8 attribute bytes the prefix is 9 + 10 + 4 + 8 = 31.
      buf.Write(9 + path.Length + 4 + t.Length);
      buf.WriteByte(GetMessageType());
      buf.Write(GetRequestId());
      buf.WriteAsString(path);
      // The flags must sit between the name and the attributes, in the order the reader
      // constructor reads them back.
      buf.Write(pflags);
      buf.Write(t);
      return buf.ToByteArray();
	}

	/// <summary>
    /// Print out the SSH_FXP_OPEN with correlation id, path, flags and attributes.
	/// </summary>
	public override string ToString() {
		System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
    sb.Append(System.Environment.NewLine).Append("absolutePath=").Append(name);
		sb.Append(System.Environment.NewLine).Append("flags=").Append(pflags);
		sb.Append(System.Environment.NewLine).Append("attributes=").Append(attrs);
		return sb.ToString();
	}
}
}
