using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {

	/// <summary>
	/// The message to check the status of a path
	/// </summary>
	internal class SshFxpStat : SFTPMessage {

		internal override string Name {
			get {
				return "SSH_FXP_STAT";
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
		/// Construct a new SshFxpStat object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="path">The path to the file to get the status ofs</param>
		/// <param name="encoding">The text encoding</param>			
		internal SshFxpStat(uint requestId, string path, Encoding encoding) : base(MessageCodes.SSH_FXP_STAT) {
			RequestID = requestId;
			this.path = path;
			this.encoding = encoding;
		}
		internal SshFxpStat(SSHDataReader reader, int length, Encoding encoding) : base(MessageCodes.SSH_FXP_STAT, length) {
			RequestID = reader.ReadUInt32();
			this.encoding = encoding; // must be before encoding.GetString
			path = encoding.GetString(reader.ReadString());
		}

		internal SshFxpStat(SSHDataReader reader, int length)
			: this(reader, length, Encoding.UTF8)
		{
		}

		/// <summary>
		/// The length is 9 plus the path bytes. "/tmp" in UTF-8 gives 13.
		/// </summary>
		internal override byte[] ToByteArray() {
			using (SSH2DataWriter writer = new SSH2DataWriter()) {
				byte[] pathBytes = encoding.GetBytes(path);
				writer.Write(9 + pathBytes.Length);
				writer.Write(MessageType);
				writer.Write(RequestID);
				writer.WriteAsString(pathBytes);
				return writer.ToByteArray();
			}
		}
		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("path=").Append(path);
			return buf.ToString();
		}
	}
}
