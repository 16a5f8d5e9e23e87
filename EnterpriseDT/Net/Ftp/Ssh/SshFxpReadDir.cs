using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The messge to read a directory listing from an open directory
	/// </summary>
	internal class SshFxpReadDir : SFTPMessage {

		internal override string Name {
			get {
				return "SSH_FXP_READDIR";
			}
		}

		internal  byte[] Handle {
			get {
				return handle;
			}
		}

		/// <summary>
		/// An opaque handle from an earlier open-directory reply. It is sent back unchanged.
		/// </summary>
		private byte[]   handle;

		/// <summary>
		/// Construct a new SshFxpReadDir object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="handle">The handle</param>
		public SshFxpReadDir(uint requestId, byte[] handle) : base(MessageCodes.SSH_FXP_READDIR) {
			RequestID = requestId;
			this.handle = handle;
		}
		
		public SshFxpReadDir(SSHDataReader reader, int length) : base(MessageCodes.SSH_FXP_READDIR, length) {
			RequestID = reader.ReadUInt32();
			handle = reader.ReadString();
		}

		/// <summary>
		/// The length is 9 plus the handle bytes: the type, the id and the handle's length prefix.
		/// </summary>
		internal override byte[] ToByteArray() {
			SSH2DataWriter writer = new SSH2DataWriter();
			writer.Write(9 + handle.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
			writer.WriteAsString(handle);
			return writer.ToByteArray();
		}
		public override string ToString() {
			System.Text.StringBuilder buf = new System.Text.StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("handle=").Append(HexUtils.ToHex(handle));
			return buf.ToString();
		}
	}
} 
