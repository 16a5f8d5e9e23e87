using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to write to a file
	/// </summary>
	internal class SshFxpWrite : SFTPMessage {

		internal override string Name {
			get {
				return "SSH_FXP_WRITE";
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

		internal  byte[] Data {
			get {
				return data;
			}
		}
		private byte[] handle;
		private long offset;
		private byte[] data;

		/// <summary>
		/// Construct a new SshFxpWrite object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="handle">The file handle</param>
		/// <param name="offset">The offset within the file to start writing</param>
		/// <param name="data">The data to write</param>
		/// <param name="off">The offset within data to start reading</param>
		/// <param name="len">The number of bytes to write</param>
		public SshFxpWrite(uint requestId, byte[] handle, long offset, byte[] data, int off, int len) : base(MessageCodes.SSH_FXP_WRITE) {
			RequestID = requestId;
			this.handle = handle;
			this.offset = offset;
			// Copies the slice so that later changes to the caller's buffer do not change the
			// bytes sent. Throws if off+len falls outside data.
			this.data = new byte[len];
			System.Buffer.BlockCopy(data, off, this.data, 0, len);
		}
		internal SshFxpWrite(SSHDataReader reader, int length) : base(MessageCodes.SSH_FXP_WRITE, length) {
			RequestID = reader.ReadUInt32();
			handle = reader.ReadString();
			offset = reader.ReadInt64();
			// The data is read as one length-prefixed string, so its size comes from the packet.
			data = reader.ReadString();
		}

		internal override byte[] ToByteArray() {
			// The extra 100 bytes of capacity leave room for the header fields, so the buffer need
			// not grow.
			using (SSH2DataWriter writer = new SSH2DataWriter(data.Length + 100)) {
				// 9 covers the type, the id and the handle prefix, then 8 bytes of offset and 4
				// for the data prefix. A 4-byte handle and 1000 data bytes give 1025.
				writer.Write(9 + handle.Length + 8 + 4 + data.Length);
				writer.Write(MessageType);
				writer.Write(RequestID);
				writer.WriteAsString(handle);
				writer.Write(offset);
				writer.WriteAsString(data);
				return writer.ToByteArray();
			}
		}
		
		public override string ToString() {
			System.Text.StringBuilder buf = new System.Text.StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("handle=").Append(HexUtils.ToHex(handle));
			buf.Append(",offset=").Append(offset).Append(",datalen=").Append(data.Length);
			return buf.ToString();
		}
	}
} 
