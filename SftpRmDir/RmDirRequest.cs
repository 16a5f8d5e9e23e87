using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using System.Text;
namespace SftpRmDir
{
	/// <summary>
	/// SSH_FXP_RMDIR request
	/// </summary>
	class RmDirRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage  {

		private String path ;
        private Encoding encoding;

		internal override String Name {
			get {
				return "SSH_FXP_RMDIR";
			}
		}
		
		internal String GetPath() {
			return path;
		}

		/// <summary>
		/// Create a message to remove a directory (request-id = requestId)
		/// </summary>
		/// <param name="requestId">The file request id</param>
		/// <param name="path">The path</param>
		/// <param name="encoding">Character encoding</param>
		public RmDirRequest(
			uint requestId, 
			String path, 
            Encoding encoding)
	 :
			base(15) {
			SetRequestId(requestId);
			this.path  = path;
            this.encoding = encoding;
		}

		/// <summary>
		/// Deserialization - read fields from data stream and generate object instance
		/// from member variables
		/// </summary>
		/// <param name="reader">the data stream as a SSHDataReader</param>
		/// <param name="length">the data length of the message just read</param>
		/// <param name="encoding">Character encoding</param>
		internal RmDirRequest(
			EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader reader, int length, Encoding encoding) : 
			base(15, length)	{

			SetRequestId(reader.ReadUInt32());
            this.encoding = encoding;
			// The encoding is set just above, so the path decodes with the same encoding that
			// GetBytes later uses.
			path  = encoding.GetString(reader.ReadString());
		}

		/// <summary>
		/// UTF-8 is the default path decoding for readers that supply no encoding.
		/// </summary>
		internal RmDirRequest(
			EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader reader, 
			int length)
            : this(reader, length, Encoding.UTF8) { }

		/// <summary>
		/// Serialize member variables and generate the message as a byte array
		/// </summary>
		/// <returns>the message as a byte array</returns>
		internal override byte[] GetBytes() {
			PacketWriter writer = new PacketWriter();

            // The path is converted with the instance encoding; the byte count, not the character
            // count, drives the size.
            byte[] pathBytes = this.encoding.GetBytes(path);

			// 9 header bytes (type, request id, path length prefix) plus the encoded path. For
			// example, an 8-byte path gives 17.
			writer.Start(9 + pathBytes.Length );

			writer.Write(this.GetPacketType());
			writer.Write(this.GetRequestId());
			writer.Write(pathBytes);

			return writer.Finish();
		}

		public override String ToString(){
			StringBuilder sb = new StringBuilder(base.ToString());	
            sb.Append(Environment.NewLine).Append("path=").Append(path);
			return sb.ToString();
		}
    }
}
