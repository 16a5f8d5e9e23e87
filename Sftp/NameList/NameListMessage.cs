using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;
using EnterpriseDT.Net.Ftp.Ssh;

namespace Sftp.NameList 
{
  /// <summary>
    /// SSH_FXP_READDIR response. <BR/>
	/// <CODE><PRE>
	/// byte      SSH_FXP_NAME
	/// uint32    request-id
	/// uint32    count
	/// repeats count times:
	///           string    filename
	///           string    longname
    ///           ATTRS     attrs
	/// </PRE></CODE>
	/// </summary>
	class NameListMessage : SFTPMessage
	{
	  /// <summary>
    /// The subsystem handed to each directory entry.
	  /// </summary>
	  private SftpSubsystem extendedInfo;
	  /// <summary>
    /// the array of directory entries.
	  /// </summary>
	  private SftpFiles.SftpFile[] entries;

	  /// <summary>
	  /// Character encoding used in the file name.
	  /// </summary>
	  private Encoding encoding;

	  /// <summary>
	  /// Name of this message.
	  /// </summary>
	  internal override string Name
	  {
        get {
		return "SSH_FXP_NAME";
        }
	  }

	  /// <summary>
    /// Getter for the directory entries.
	  /// </summary>
	  public SftpFiles.SftpFile[] GetEntries()
    {
		  return entries;
	  }

	  /// <summary>
    /// Getter for the subsystem.
	  /// </summary>
	  internal SftpSubsystem GetExtendedInfo()
    {
		  return extendedInfo;
	  }

	  /// <summary>
	  /// Setter for the subsystem.
	  /// </summary>
	  internal void SetExtendedInfo(SftpSubsystem value)
    {
		  extendedInfo = value;
	  }

	  /// <summary>
    /// Constructor for SSH_FXP_NAME based on the reader.
	  /// </summary>
	  /// <param name="">
    /// reader the SFTP reader.
	  /// </param>
	  /// <param name="">
    /// length the length of this object.
	  /// </param>
    /// <param name="">
    /// encoding The character encoding used on path names
	  /// </param>
    internal NameListMessage(SSHDataReader reader, int length, Encoding encoding)
		  : base(104, length)
	  {
      this.encoding = encoding;
		  SetRequestId(reader.ReadUInt32());
		  int count = reader.ReadInt32();
		  // A count below zero or above the bytes left cannot be real, since each entry takes at
		  // least one byte; this check stops a huge array being made from a bad count.
		  if (count < 0 || count > reader.Available)
			  throw new System.IO.InvalidDataException("Invalid SSH_FXP_NAME entry count: " + count);
		  entries = new SftpFiles.SftpFile[count];
		  log.Debug("SSH_FXP_NAME: requestID={0}, {1} files",GetRequestId(), count);
		  // The loop also stops when the reader runs dry, so a short message leaves the remaining
		  // slots null rather than throwing.
		  for(int i=0; i<count && reader.Available>0; i++){
			  string shortName = encoding.GetString(reader.ReadString());
			  log.Log(EnterpriseDT.Util.Debug.Level.ALL, "count={0},short={1}", i, shortName);
			  string longName = encoding.GetString(reader.ReadString());
			  log.Log(EnterpriseDT.Util.Debug.Level.ALL, "count={0},long={1}", i, longName);
        // Each entry is handed the subsystem as it stands now, so it must be set before the
        // message is read to reach the entries.
        entries[i] = new SftpFiles.SftpFile(shortName, longName,
                                                                new FileAttributeSet(reader), extendedInfo);
		  }
	  }

    /// <summary>
    /// Constructor from a list of directory entries.
    /// </summary>
    /// <param name="">
    /// id correlation id.
    /// </param>
    /// <param name="">
    /// entries the directory entries.
    /// </param>
    /// <param name="">
    /// encoding The encoding used on path names
    /// </param>
    public NameListMessage(
        uint id,
        SftpFiles.SftpFile[]
        entries, Encoding encoding)
      : base(104)
    {
      SetRequestId(id);
      this.entries = entries;
      this.encoding = encoding;
    }

    /// <summary>
    /// Constructor from a single path name.
    /// </summary>
    public NameListMessage(
        uint id,
        string name, Encoding encoding)
      : base(104)
    {
      SetRequestId(id);
      // A single-name reply holds one entry with empty attributes and no subsystem.
      entries = new
          SftpFiles.SftpFile[1];
      entries[0] = new
          SftpFiles.SftpFile(
          name, new FileAttributeSet(), null);
      this.encoding = encoding;
    }

    /// <summary>
    /// Return the SFTPMessage as a byte[].  The byte array
    /// is correctly formatted for SFTP transport.
    /// </summary>
    internal override byte[] ToBytes()
    {
      byte[] nameBytes = GetNameBytes();
      PacketWriter buf = new PacketWriter();
      // Five is the type byte and the request id; the entry count and the entries are already
      // inside the name bytes.
      buf.Write(5 + nameBytes.Length);
      buf.WriteByte(104);
      buf.Write(GetRequestId());
      buf.Write(nameBytes);
      return buf.ToByteArray();
    }

    /// <summary>
    /// Builds the count followed by each entry's short name, long name and attributes, in the order
    /// the reader constructor reads them.
    /// </summary>
    private byte[] GetNameBytes()
    {
      PacketWriter buf = new PacketWriter();
      // The count is the array length, so null slots left by a short read would fail in the loop
      // below.
      buf.Write(entries.Length);
      foreach (
          SftpFiles.SftpFile
          msg in entries)
      {
        byte[] n1f = encoding.GetBytes(msg.GetPath());
        buf.WriteAsString(n1f);
        byte[] n2f = encoding.GetBytes(msg.GetLongName());
        buf.WriteAsString(n2f);
        buf.Write(msg.GetAttributes().ToByteArray());
      }

      return buf.ToByteArray();
    }

    /// <summary>
    /// Print out with correct newlines and file list.
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(base.ToString());
      for (int i = 0; i < entries.Length; i++) {
        sb.Append(System.Environment.NewLine).Append(entries[i].ToString());
      }
      return sb.ToString();
    }
  }
}
