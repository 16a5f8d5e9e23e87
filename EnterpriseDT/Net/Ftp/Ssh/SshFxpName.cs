using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to send a list of filenames in the server's response to
	/// SSH_FXP_READDIR
	/// </summary>
	internal class SshFxpName : SFTPMessage {

		/// <summary>
		/// Protocol name used when this message is printed or logged.
		/// </summary>
		internal override string Name {
			get {
				return "SSH_FXP_NAME";
			}
		}

		/// <summary>
		/// Get the file details
		/// </summary>
		public SFTPFile[] Files {
			get { 
				return files;
			}
		}

		/// <summary>
		/// The SFTP subsystem
		/// </summary>
		internal SFTPSubsystem Subsystem {			
			get { 
				return sftpSubsystem;
			}
			set {
				sftpSubsystem = value;
			}
		}

		/// <summary>
		/// The decoding constructor reads this field while the object is being built. A subsystem
		/// assigned afterwards is not passed to files that were already decoded.
		/// </summary>
		private SFTPSubsystem sftpSubsystem = null;
		private SFTPFile[] files;
		private Encoding encoding;

		/// <summary>
		/// Construct a new SshFxpName object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="files"> The array of files</param>
		/// <param name="encoding">The text encoding</param>
		public SshFxpName(uint requestId, SFTPFile[] files, Encoding encoding) : base(MessageCodes.SSH_FXP_NAME)
		{
			RequestID = requestId;
			this.files = files;
			this.encoding = encoding;
		}

		/// <summary>
		/// Construct a new SshFxpName object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="realPath">The real path of the file</param>
		/// <param name="encoding">The text encoding</param>
		public SshFxpName(uint requestId, string realPath, Encoding encoding) : base(MessageCodes.SSH_FXP_NAME)
		{
			RequestID = requestId;
			this.files = new SFTPFile[] { 
										new SFTPFile (realPath, new SFTPFileAttributes(), null)};
			this.encoding = encoding;
		}			

		/// <summary>
		/// The length prefix counts everything after itself: 1 type byte plus 4 request-id bytes,
		/// then the body.
		/// </summary>
		internal override byte[] ToByteArray() {
			byte[] fileAttrBytes = GetFilenameBytes();
			
			SSH2DataWriter writer = new SSH2DataWriter();			
			writer.Write(5 + fileAttrBytes.Length);
			writer.Write(MessageCodes.SSH_FXP_NAME);
			writer.Write(RequestID);
			writer.Write(fileAttrBytes);
			return writer.ToByteArray();
		}

		/// <summary>
		/// Body layout: a 4-byte count, then for each file a length-prefixed path, a
		/// length-prefixed long name and the attribute bytes.
		/// </summary>
		private byte[] GetFilenameBytes() {
			SSH2DataWriter writer = new SSH2DataWriter();
			writer.Write(files.Length);
			for(int i = 0; i < files.Length; i++) {
				byte[] b = encoding.GetBytes(files[i].AbsolutePath);
				writer.WriteAsString(b);
				byte[] b2 = encoding.GetBytes(files[i].LongName);
				writer.WriteAsString(b2);
				writer.Write(files[i].Attributes.ToByteArray());
			}
			return writer.ToByteArray();
		}
		internal SshFxpName(SSHDataReader reader, int length, Encoding encoding) : base(MessageCodes.SSH_FXP_NAME, length) {
			// The names below are decoded with this encoding, so it is stored before anything is
			// read.
			this.encoding = encoding; // Must be first ! 
			RequestID = reader.ReadUInt32();
			int count = reader.ReadInt32();
			// each entry holds at least the length prefixes of its two names
			if (count < 0 || count > reader.Available / 8)
				throw new System.IO.InvalidDataException("Invalid file count in SSH_FXP_NAME: " + count);
			files = new SFTPFile[count];
			log.Debug("SSH_FXP_NAME: requestID={0}, {1} files", RequestID, count);
			// Stops early if the data runs out. The remaining slots stay null, and ToString would
			// then fail on them.
			for(int i = 0; (i < count) && (reader.Available > 0); i++) {
				string shortname = encoding.GetString(reader.ReadString());
				log.Log(EnterpriseDT.Util.Debug.Level.ALL, "count={0},short={1}", i, shortname);
				string longname = encoding.GetString(reader.ReadString());
				log.Log(EnterpriseDT.Util.Debug.Level.ALL, "count={0},long={1}", i, longname);
				files[i] = new SFTPFile(shortname, longname, new SFTPFileAttributes(reader), sftpSubsystem);
			}
		}
		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			for(int i = 0; i < files.Length; i++) {
				buf.Append(Environment.NewLine).Append(files[i].ToString());
			}
			return buf.ToString() ;
		}
	}
} 
