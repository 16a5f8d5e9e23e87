using System;
using System.Text;
namespace SftpRemove
{
	/// <summary>
	/// SSH_FXP_REMOVE request
	/// </summary>
	class RemoveRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage  {
		/// <summary>
		/// Held as text and converted with the stored encoding only when serialized.
		/// </summary>
		private String filename;
		private Encoding encoding;

		internal override String Name {
			get {
				return "SSH_FXP_REMOVE";
			}
		}

		internal String GetFilename() {
			return filename;
		}

		/// <summary>
		/// Create a message to remove a file (request-id = requestId)
		/// </summary>
		/// <param name="requestId">The file request id</param>
		/// <param name="fileName">The file name</param>
		/// <param name="encoding">Character encoding</param>
		public RemoveRequest(
			uint requestId, 
			String fileName, Encoding encoding)
			:
			base(13) {
			SetRequestId(requestId);
			filename = fileName;
			this.encoding = encoding;
		}

		/// <summary>
		/// Deserialization - read fields from data stream and generate object instance
		/// from member variables
		/// </summary>
		/// <param name="reader">the data stream as a SSHDataReader</param>
		/// <param name="length">the data length of the message just read</param>
		/// <param name="encoding">Character encoding</param>
		internal RemoveRequest(
			EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader reader, 
			int length, Encoding encoding) : 
			base(13, length)	{

			SetRequestId(reader.ReadUInt32());
			this.encoding = encoding;
			// The request id precedes the name on the wire, so it is read first.
			filename = encoding.GetString(reader.ReadString());
		}

		/// <summary>
		/// Without an explicit encoding, the file name is decoded as UTF-8.
		/// </summary>
		internal RemoveRequest(
			EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader reader, 
			int length)
            : this(reader, length, Encoding.UTF8) { }

		/// <summary>
		/// Serialize member variables and generate the message as a byte array
		/// </summary>
		/// <returns>the message as a byte array</returns>
		internal override byte[] GetBytes() {
			PacketWriter writer = new PacketWriter();
			// The encoded length is used for sizing; with UTF-8, a non-ASCII name has more bytes
			// than characters.
			byte[] fileName = encoding.GetBytes(filename);
			// 9 is the type byte, the request id and the name's 4-byte length prefix. For example,
			// a 3-byte name gives 12.
			writer.Start(9 + fileName.Length);

			writer.Write(this.GetPacketType());
			writer.Write(this.GetRequestId());
			writer.Write(fileName);
			return writer.Finish();
		}

		public override String ToString(){
			StringBuilder sb = new StringBuilder(base.ToString());	
			sb.Append(Environment.NewLine).Append("filename=").Append(filename);
			return sb.ToString();
		}
	}
}
