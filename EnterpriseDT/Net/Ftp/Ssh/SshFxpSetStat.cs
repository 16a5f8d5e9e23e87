using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to set the file attributes of a file on the server
	/// </summary>
	internal class SshFxpSetStat : SFTPMessage {


		internal override string Name {
			get {
				return "SSH_FXP_SETSTAT";
			}
		}

		internal string Path {
			get {
				return path;
			}
		}

		internal SFTPFileAttributes Attributes {
			get {
				return attrs;
			}
		}


		private string path;
		private SFTPFileAttributes attrs;
		private Encoding encoding;

		/// <summary>
		/// Construct a new SshFxpSetStat object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="path">The path to the file or directory to set the attribtues of</param>
		/// <param name="attrs">The file attributes</param>
		/// <param name="encoding">The text encoding</param>
		public SshFxpSetStat(uint requestId, string path, SFTPFileAttributes attrs, Encoding encoding) : base(MessageCodes.SSH_FXP_SETSTAT) {
			RequestID = requestId;
			this.path = path;
			this.attrs = attrs;
			this.encoding = encoding;
		}

		/// <summary>
		/// Reads the path before the attributes. SFTPFileAttributes takes the rest of its block
		/// from the reader.
		/// </summary>
		internal SshFxpSetStat(SSHDataReader reader, int length, Encoding encoding) : base(MessageCodes.SSH_FXP_SETSTAT, length) {
			RequestID = reader.ReadUInt32();
			this.encoding = encoding; // must be before encoding.GetString
			path = encoding.GetString(reader.ReadString());
			attrs = new SFTPFileAttributes(reader);
		}

		internal SshFxpSetStat(SSHDataReader reader, int length)
			: this(reader, length, Encoding.UTF8) {
		}

		/// <summary>
		/// The attribute bytes are appended without a length prefix, so the 9 only covers the type,
		/// the id and the path prefix.
		/// </summary>
		internal override byte[] ToByteArray() {
			SSH2DataWriter writer = new SSH2DataWriter();
			// Throws if the attributes are null. Every set-stat request must carry an attribute
			// block.
			byte[] fileAttributes = attrs.ToByteArray();
			byte[] pathBytes = encoding.GetBytes(path);
			writer.Write(9 + pathBytes.Length + fileAttributes.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
			writer.WriteAsString(pathBytes);
			writer.Write(fileAttributes);
			return writer.ToByteArray();
		}
		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("path=").Append(path);
			// Also throws if the attributes are null.
			buf.Append(Environment.NewLine).Append("attributes=").Append(attrs.ToString());
			return buf.ToString();
		}
	}
}
