using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to remove an existing directory 
	/// </summary>
	internal class SshFxpRmDir : SFTPMessage {

		internal override string Name {
			get {
				return "SSH_FXP_RMDIR";
			}
		}

		internal string Path {
			get {
				return path;
			}
		}

		private string path;
		private Encoding encoding;

		/// <summary>
		/// Construct a new SshFxpRmDir object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="path">The path of the directory to remove</param>
		/// <param name="encoding">The text encoding</param>
		public SshFxpRmDir(uint requestId, string path, Encoding encoding) : base(MessageCodes.SSH_FXP_RMDIR) {
			RequestID = requestId;
			this.path = path;
			this.encoding = encoding;
		}

		/// <summary>
		/// The directory path is decoded with the given encoding. The overload below assumes UTF-8.
		/// </summary>
		internal SshFxpRmDir(SSHDataReader reader, int length, Encoding encoding) : base(MessageCodes.SSH_FXP_RMDIR, length) {
			RequestID = reader.ReadUInt32();
			this.encoding = encoding; // must be before encoding.GetString
			path = encoding.GetString(reader.ReadString());
		}

		internal SshFxpRmDir(SSHDataReader reader, int length)
			: this(reader, length, Encoding.UTF8) {
		}

		/// <summary>
		/// The length is 9 plus the path bytes. A multi-byte encoding can make this larger than the
		/// character count.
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
