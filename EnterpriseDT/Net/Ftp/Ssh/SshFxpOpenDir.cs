using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to open a directory on the server
	/// </summary>
	internal class SshFxpOpenDir : SFTPMessage {

		internal override string Name {
			get {
				return "SSH_FXP_OPENDIR";
			}
		}

		internal  string Path {
			get {
				return path;
			}
		}

		private string path;
		private Encoding encoding;

		/// <summary>
		/// Construct a new SshFxpOpenDir object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="path">The path to the directory to open</param>
		/// <param name="encoding">Character encoding to use for the path</param>
		public SshFxpOpenDir(uint requestId, string path, Encoding encoding) : base(MessageCodes.SSH_FXP_OPENDIR) {
			RequestID = requestId;
			this.path = path;
			this.encoding = encoding;
		}

		/// <summary>
		/// The path is decoded with the given encoding. The overload below assumes UTF-8.
		/// </summary>
		internal SshFxpOpenDir(SSHDataReader reader, int length, Encoding encoding) 
			: base(MessageCodes.SSH_FXP_OPENDIR, length) {
			RequestID = reader.ReadUInt32();
			this.encoding = encoding;  // must be before encoding.GetString
			this.path = encoding.GetString(reader.ReadString());
		}

		internal SshFxpOpenDir(SSHDataReader reader, int length)
			: this(reader, length, Encoding.UTF8) {
		}

		/// <summary>
		/// 9 is the type byte, the request id and the path's length prefix. The length counts
		/// encoded bytes, not characters, so "/dir" gives 13.
		/// </summary>
		internal override byte[] ToByteArray() {
			SSH2DataWriter writer = new SSH2DataWriter();
			byte[] pathBytes = encoding.GetBytes(path);
			writer.Write(9 + pathBytes.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
			writer.WriteAsString(pathBytes);
			return writer.ToByteArray();
		}
		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("path=").Append(path);
			return buf.ToString();
		}
	}
}
