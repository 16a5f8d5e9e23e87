using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to rename a file on the server
	/// </summary>
	internal class SshFxpRename : SFTPMessage {

		internal override string Name {
			get {
				return "SSH_FXP_RENAME";
			}
		}

		internal string OldPath {
			get {
				return oldpath;
			}
		}

		internal string NewPath {
			get {
				return newpath;
			}
		}

		private string oldpath;
		private string newpath;
		private Encoding encoding;

		/// <summary>
		/// Construct a new SshFxpRename object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="oldpath">The old filename</param>
		/// <param name="newpath">The new filename</param>
		/// <param name="encoding">The text encoding</param>
		public SshFxpRename(uint requestId, string oldpath, string newpath, Encoding encoding) : base(MessageCodes.SSH_FXP_RENAME) {
			RequestID = requestId;
			this.oldpath = oldpath;
			this.newpath = newpath;
			this.encoding = encoding;
		}

		/// <summary>
		/// The old path is read before the new one, the same order ToByteArray writes them.
		/// </summary>
		internal SshFxpRename(SSHDataReader reader, int length, Encoding encoding) : base(MessageCodes.SSH_FXP_RENAME, length) {
			RequestID = reader.ReadUInt32();
			this.encoding = encoding; // must be before encoding.GetString
			this.oldpath = encoding.GetString(reader.ReadString());
			this.newpath = encoding.GetString(reader.ReadString());
		}

		internal SshFxpRename(SSHDataReader reader, int length) 
			: this(reader, length, Encoding.UTF8) {
		}

		internal override byte[] ToByteArray() {
			SSH2DataWriter writer = new SSH2DataWriter();
			byte[] oldPathBytes = encoding.GetBytes(oldpath);
			byte[] newPathBytes = encoding.GetBytes(newpath);
			// 9 covers the type, the id and the first string prefix. The second string needs
			// another 4-byte prefix. "a" to "b" gives 9+1+4+1 = 15.
			writer.Write(9 + oldPathBytes.Length + 4 + newPathBytes.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
			writer.WriteAsString(oldPathBytes);
			writer.WriteAsString(newPathBytes);
			return writer.ToByteArray();
		}
		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("oldpath=").Append(oldpath);
			buf.Append(Environment.NewLine).Append("newpath=").Append(newpath);
			return buf.ToString();
		}
	}
} 
