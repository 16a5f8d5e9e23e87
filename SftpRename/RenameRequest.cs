using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
namespace SftpRename
{
	/// <summary>
	/// SSH_FXP_RENAME request
	/// </summary>
	class RenameRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage  {

		private String oldPath;
		private String newPath;
		private Encoding encoding;

		internal override String Name {
			get {
				return "SSH_FXP_RENAME";
			}
		}

		internal String GetOldPath() {
			return oldPath;
		}

		internal String GetNewPath() {
			return newPath;
		}

		/// <summary>
		/// Create a message to rename a remote file (request-id = requestId)
		/// </summary>
		/// <param name="requestId">The file request id</param>
		/// <param name="oldPath">The old pathname</param>
		/// <param name="newPath">The new pathname</param>
		public RenameRequest(
			uint requestId, 
			String oldPath, 
			String newPath,
			Encoding encoding)
			:
			base(18) {
			SetRequestId(requestId);
			this.oldPath = oldPath;
			this.newPath = newPath;
			this.encoding = encoding;
		}

		/// <summary>
		/// Deserialization - read fields from data stream and generate object instance
		/// from member variables
		/// </summary>
		/// <param name="reader">the data stream as a SSHDataReader</param>
		/// <param name="length">the data length of the message just read</param>
		/// <param name="encoding">Character encoding</param>
		internal RenameRequest(
			SSHDataReader reader, 
			int length, Encoding encoding)
			:
			base(18, length)	{

			SetRequestId(reader.ReadUInt32());
			this.encoding = encoding;
			// The old path comes before the new path on the wire, and both use the same encoding.
			oldPath = encoding.GetString(reader.ReadString());
			newPath = encoding.GetString(reader.ReadString());
		}

        /// <summary>
        /// Falls back to UTF-8 for both paths when no encoding is given.
        /// </summary>
        internal RenameRequest(
            SSHDataReader reader, 
            int length)
            : this(reader, length, System.Text.Encoding.UTF8) { }

		/// <summary>
		/// Serialize member variables and generate the message as a byte array
		/// </summary>
		/// <returns>the message as a byte array</returns>
		internal override byte[] GetBytes() {
			PacketWriter writer = new PacketWriter();
            // Both paths are encoded before sizing so that the reserved length equals what is
            // written.
            byte[] oldPathBytes = encoding.GetBytes(oldPath);
			byte[] newPathBytes = encoding.GetBytes(newPath);

			// Each path carries its own 4-byte length prefix: 9 covers the type, the id and the
			// first prefix, and the extra 4 covers the second. For example, 5- and 7-byte paths
			// give 9 + 5 + 4 + 7 = 25.
			writer.Start(9 + oldPathBytes.Length + 4 + newPathBytes.Length);

			writer.Write(this.GetPacketType());
			writer.Write(this.GetRequestId());
			// The old path must be written before the new one, because the receiver reads them in
			// that order.
			writer.Write(oldPathBytes);
			writer.Write(newPathBytes);

			return writer.Finish();
		}

		public override String ToString(){
			StringBuilder sb = new StringBuilder(base.ToString());	
			sb.Append(Environment.NewLine).Append("oldpath=").Append(oldPath);
			sb.Append(Environment.NewLine).Append("newpath=").Append(newPath);
			return sb.ToString();
		}
	}
}
