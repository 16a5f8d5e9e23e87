using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
namespace SftpRead {
/// <summary>
	/// Represents a SSH2_FXP_READ messages
	/// </summary>
	class ReadRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage {
		/// <summary>
		/// Kept as the raw bytes the server issued; handles are never turned into text here.
		/// </summary>
		private byte[] readHandle;
		private long readOffset;
		private int readLength;

		internal override String Name {
			get {
				return "SSH_FXP_READ";
			}
		}

		internal byte[] GetHandle() {
			return readHandle;
		}

		internal long GetOffset() {
			return readOffset;
		}

		/// <summary>
		/// Length returns the requested byte count, not the size of the serialized message.
		/// </summary>
		internal override int Length { 
			get {
				return readLength;
			}
		}

		/// <summary>
		/// Create a message to read 'len' bytes of a file, starting at offset
		/// 'offset'  (request-id = requestId)
		/// </summary>
		/// <param name="requestId">The file request id</param>
		/// <param name="handle">The file handle</param>
		/// <param name="offset">The offset to read at</param>
		/// <param name="len">The number of bytes to read</param>
		public ReadRequest(
			uint requestId, 
			byte[] handle, 
			long offset, 
			int len)
			:
			base(5)	{
			SetRequestId(requestId);
			readHandle = handle;
			readOffset = offset;
			readLength = len;
		}

		/// <summary>
		/// Deserialization - read fields from data stream and generate object instance
		/// from member variables
		/// </summary>
		/// <param name="reader">the data stream as a SSHDataReader</param>
		/// <param name="length">the data length of the message just read</param>
		internal ReadRequest(
			SSHDataReader reader, 
			int length
			)
			:
			base(5, length)	{
				// Fields are read in wire order: request id, handle, 64-bit offset, 32-bit length.
				// Reordering these reads misparses every later field.
				SetRequestId(reader.ReadUInt32());
				readHandle = reader.ReadString();
				readOffset = reader.ReadInt64();
				readLength = reader.ReadInt32();
		}

		/// <summary>
		/// Serialize member variables and generate the message as a byte array
		/// </summary>
		/// <returns>the message as a byte array</returns>
		internal override byte[] GetBytes() {
			using (PacketWriter writer = new PacketWriter()) {
				// Size is 9 (1 type byte, 4 request id, 4 handle length prefix) plus the handle, 8
				// for the offset and 4 for the length. For example, a 6-byte handle gives 9 + 6 +
				// 8 + 4 = 27.
				writer.Start(9 + readHandle.Length + 8 + 4);
				writer.Write(this.GetPacketType());
				writer.Write(this.GetRequestId());
				writer.Write(readHandle);
				writer.Write(readOffset);
				writer.Write(readLength);
				return writer.Finish();
			}
		}

		public override String ToString(){
			StringBuilder sb = new StringBuilder(base.ToString());
			sb.Append(Environment.NewLine).Append("handle=")
				.Append(HandleFormatter.EncodeBytes(readHandle));
			sb.Append(",offset=").Append(readOffset).Append(",len=")
				.Append(readLength);
			return sb.ToString();
		}
	}
}
