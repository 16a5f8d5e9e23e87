/*
 * Represents an SFTP request to open a remote file. It is either built from a request id, path,
 * open flags and attributes for sending, or parsed from a reader. The reading constructor consumes
 * the request id, path, flags and attributes in the same order that ToByteArray writes them after
 * the length and message type.
 */
using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to open a file on the server
	/// </summary>
	internal class SshFxpOpen : SFTPMessage {

		// Constants
		internal const int FXF_READ  = 0x00000001;
		/// <summary>
		/// The FXF_ values are single bits to be ORed together into Flags; for example FXF_WRITE |
		/// FXF_CREAT | FXF_TRUNC gives 0x1A.
		/// </summary>
		internal const int FXF_WRITE = 0x00000002;
		internal const int FXF_APPEND = 0x00000004;
		internal const int FXF_CREAT  = 0x00000008;
		internal const int FXF_TRUNC  = 0x00000010;
		internal const int FXF_EXCL   = 0x00000020;

		internal override string Name {
			get {
				return "SSH_FXP_OPEN";
			}
		}

		internal  string Path {
			get {
				return absolutePath;
			}
		}

		internal  int Flags {
			get {
				return flags;
			}
		}

		internal SFTPFileAttributes Attributes {
			get {
				return attrs;
			}
		}
		private string absolutePath;
		private int flags;
		private SFTPFileAttributes attrs;
		/// <summary>
		/// Used by ToByteArray to turn the path into bytes; the reading constructors decode with
		/// the encoding passed to them, or UTF-8 when none is given.
		/// </summary>
		private Encoding encoding;

		/// <summary>
		/// Construct a new SshFxpOpen object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="absolutePath">The file's absolute path</param>
		/// <param name="flags">The open flags</param>
		/// <param name="attrs">The file attributes</param>
		public SshFxpOpen(uint requestId, string absolutePath, int flags, SFTPFileAttributes attrs, Encoding encoding) : base(MessageCodes.SSH_FXP_OPEN) {
			RequestID = requestId;
			this.absolutePath = absolutePath;
			this.flags = flags;
			this.attrs = attrs;
			this.encoding = encoding;
		}

		public SshFxpOpen(SSHDataReader reader, int length, Encoding encoding)
			: base(MessageCodes.SSH_FXP_OPEN, length) {
			RequestID = reader.ReadUInt32();
			this.encoding = encoding; // must be before encoding.GetString
			this.absolutePath = encoding.GetString(reader.ReadString());
			this.flags = reader.ReadInt32();
			this.attrs = new SFTPFileAttributes(reader);
		}

		internal SshFxpOpen(SSHDataReader reader, int length)
			: this(reader, length, Encoding.UTF8) {
		}
		
		internal override byte[] ToByteArray() {
			SSH2DataWriter writer = new SSH2DataWriter();
			byte[] pathBytes = encoding.GetBytes(absolutePath);
			// Null attrs become an empty array, so no attribute bytes are written and they add
			// nothing to the length.
			byte[] attrBytes = new byte[0];
			if (attrs != null) {
				attrBytes = attrs.ToByteArray();
			}
			// The length counts everything after itself: 9 for the type byte, the 4-byte request
			// id and the path's 4-byte length prefix, then the path, 4 flag bytes and the
			// attributes; a 2-byte path with null attrs gives 15.
			writer.Write(9 + pathBytes.Length + 4 + attrBytes.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
			writer.WriteAsString(pathBytes);
			writer.Write(flags);
			writer.Write(attrBytes);
			return writer.ToByteArray();
		}
		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("absolutePath=").Append(absolutePath);
			buf.Append(Environment.NewLine).Append("flags=").Append(flags);
			buf.Append(Environment.NewLine).Append("attributes=").Append(attrs.ToString());
			return buf.ToString();
		}
	}
}
