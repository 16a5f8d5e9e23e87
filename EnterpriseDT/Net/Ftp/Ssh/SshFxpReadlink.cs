using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to read a symbolic link
	/// </summary>
	internal class SshFxpReadlink : SFTPMessage {

		private string path;
		private Encoding encoding;

		internal override string Name {
			get {
				return "SSH_FXP_READLINK";
			}
		}

		/// <summary>
		/// Construct a new SshFxpReadlink object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="path">the path to read</param>
		/// <param name="encoding">The text encoding</param>
		public SshFxpReadlink(uint requestId, string path, Encoding encoding) : base(MessageCodes.SSH_FXP_READLINK) {
			RequestID = requestId;
			this.path = path;
			this.encoding = encoding;
		}
		
		/// <summary>
		/// The path is sent in the caller's encoding. The length prefix holds its byte count plus
		/// 9.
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
			System.Text.StringBuilder buf = new System.Text.StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("path=").Append(path);
			return buf.ToString();
		}
	}
} 
