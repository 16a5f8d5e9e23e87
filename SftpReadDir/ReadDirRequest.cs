using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
namespace SftpReadDir
{
	/// <summary>
	/// SSH_FXP_READDIR request
	/// </summary>
	class ReadDirRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage  {
		/// <summary>
		/// Opaque directory handle from an earlier open reply, sent back unchanged.
		/// </summary>
		private byte[] dirHandle;

		internal override string Name {
			get {
				return "SSH_FXP_READDIR";
			}
		}

		internal byte[] GetHandle() {
			return dirHandle;
		}

		/// <summary>
		/// Create a message to read contents of directory
		/// </summary>
		/// <param name="requestId"></param>
		/// <param name="handle"></param>
		public ReadDirRequest(uint requestId, byte[] handle)
			:
			base(12){
			SetRequestId(requestId);
			dirHandle = handle;
		}

		/// <summary>
		/// Deserialization - read fields from data stream and generate object instance
		/// from member variables
		/// </summary>
		/// <param name="reader">the data stream as a SSHDataReader</param>
		/// <param name="length">the data length of the message just read</param>
		public ReadDirRequest(
			SSHDataReader reader, 
			int length
			)
			:
			base(12, length)	{
			// Only the request id and the handle follow the type byte, so nothing else is read.
			SetRequestId(reader.ReadUInt32());
			dirHandle = reader.ReadString();
		}

		/// <summary>
		/// Serialize member variables and generate the message as a byte array
		/// </summary>
		/// <returns>the message as a byte array</returns>
		internal override byte[] GetBytes() {
			PacketWriter writer = new PacketWriter();

			// 9 covers the type byte, the 4-byte request id and the handle's 4-byte length prefix.
			// For example, a 4-byte handle gives 13.
			writer.Start(9 + dirHandle.Length);
			writer.Write(this.GetPacketType());
			writer.Write(this.GetRequestId());
			writer.Write(dirHandle);
			return writer.Finish();
		}

		public override String ToString(){
			System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());	
			sb.Append(Environment.NewLine).Append("handle=")
				.Append(HandleFormatter.EncodeBytes(dirHandle));
			return sb.ToString();
		}
	}
}
