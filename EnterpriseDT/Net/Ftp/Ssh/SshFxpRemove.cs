using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to remove an existing file
	/// </summary>
	internal class SshFxpRemove : SFTPMessage {

		internal override string Name {
			get {
				return "SSH_FXP_REMOVE";
			}
		}
		internal string Filename {
			get {
				return filename;
			}
		}
		private string filename;
		private Encoding encoding;

		/// <summary>
		/// Construct a new SshFxpRemove object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="filename">The filename of the file to be removed</param>
		/// <param name="encoding">the text encoding</param>
		public SshFxpRemove(uint requestId, string filename, Encoding encoding) : base(MessageCodes.SSH_FXP_REMOVE) {
			RequestID = requestId;
			this.filename = filename;
			this.encoding = encoding;
		}

		/// <summary>
		/// The path is read with the given encoding after the request id, the same order
		/// ToByteArray writes.
		/// </summary>
		internal SshFxpRemove(SSHDataReader reader, int length, Encoding encoding) : base(MessageCodes.SSH_FXP_REMOVE, length) {
			RequestID = reader.ReadUInt32();
			this.encoding = encoding; // must be before encoding.GetString
			this.filename = encoding.GetString(reader.ReadString());
		}

		/// <summary>
		/// Falls back to UTF-8 when the caller gives no encoding.
		/// </summary>
		internal SshFxpRemove(SSHDataReader reader, int length) : this(reader, length, Encoding.UTF8) {
		}

		/// <summary>
		/// The name is encoded once and its byte count is used in both the length and the prefix.
		/// "x.txt" in UTF-8 gives 14.
		/// </summary>
		internal override byte[] ToByteArray() {
			SSH2DataWriter writer = new SSH2DataWriter();
			byte[] filenameBytes = encoding.GetBytes(filename);
			writer.Write(9 + filenameBytes.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
			writer.WriteAsString(filenameBytes);
			return writer.ToByteArray();
		}
		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("filename=").Append(filename);
			return buf.ToString();
		}
	}
} 
