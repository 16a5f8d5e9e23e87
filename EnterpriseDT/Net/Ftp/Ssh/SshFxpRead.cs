using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to read a block of data from an opened file
	/// </summary>
	internal class SshFxpRead : SFTPMessage {

		internal override string Name {
			get {
				return "SSH_FXP_READ";
			}
		}

		internal  byte[] Handle {
			get {
				return handle;
			}
		}

		internal  long Offset {
			get {
				return offset;
			}
		}

		/// <summary>
		/// Hides the base Length: it returns the number of bytes requested, not the packet size.
		/// </summary>
		internal override int Length {
			get {
				return len;
			}
		}

		private byte[] handle;
		private long offset;
		private int len;

		/// <summary>
		/// Construct a new SshFxpRead object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="handle">The file's handle</param>
		/// <param name="offset">The offset within the file to start reading</param>
		/// <param name="len">The number of bytes to read</param>
		public SshFxpRead(uint requestId, byte[] handle, long offset, int len) 
			: base(MessageCodes.SSH_FXP_READ) {
			RequestID = requestId;
			this.handle = handle;
			this.offset = offset;
			this.len = len;
		}
		
		/// <summary>
		/// Field order must match ToByteArray: id, handle, 64-bit offset, 32-bit length.
		/// </summary>
		internal SshFxpRead(SSHDataReader reader, int length) : base(MessageCodes.SSH_FXP_READ, length) {
			RequestID = reader.ReadUInt32();
			handle = reader.ReadString();
			offset = reader.ReadInt64();
			len = reader.ReadInt32();
		}

		internal override byte[] ToByteArray() {
			using (SSH2DataWriter writer = new SSH2DataWriter()) {
				// 9 covers the type, the id and the handle prefix, then 8 bytes of offset and 4 of
				// length. A 4-byte handle gives 25.
				writer.Write(9 + handle.Length + 8 + 4);
				writer.Write(MessageType);
				writer.Write(RequestID);
				writer.WriteAsString(handle);
				writer.Write(offset);
				writer.Write(len);
				return writer.ToByteArray();
			}
		}
		public override string ToString() {
			System.Text.StringBuilder buf = new System.Text.StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("handle=").Append(HexUtils.ToHex(handle));
			buf.Append(",offset=").Append(offset).Append(",len=").Append(len);
			return buf.ToString();
		}
	}
} 
