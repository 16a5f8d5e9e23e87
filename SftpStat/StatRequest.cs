using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using System.Text;
namespace SftpStat
{
	/// <summary>
	/// SSH_FXP_STAT request
	/// </summary>
	class StatRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage  {
		private String path;
        /// <summary>
        /// The same encoding is used to decode incoming paths and to encode outgoing ones.
        /// </summary>
        private System.Text.Encoding encoding;

		/// <summary>
		/// Create a message to get the attributes of a path (request-id = requestId)
		/// </summary>
		/// <param name="requestId">The file request id</param>
		/// <param name="path">The path</param>
		internal StatRequest(
			uint requestId, string path, Encoding encoding)
			: 
			base(17) {
			SetRequestId(requestId);
			this.path = path;
			this.encoding = encoding;
		}

		/// <summary>
		/// Deserialization - read fields from data stream and generate object instance
		/// from member variables
		/// </summary>
		/// <param name="reader">the data stream as a SSHDataReader</param>
		/// <param name="length">the data length of the message just read</param>
		internal StatRequest(
			SSHDataReader reader, int length, Encoding encoding) 
            : 
            base(17, length)	{

			SetRequestId(reader.ReadUInt32());
			this.encoding = encoding;
			path = encoding.GetString(reader.ReadString());
		}

		/// <summary>
		/// Defaults to UTF-8 when the caller gives no encoding.
		/// </summary>
		internal StatRequest(
			SSHDataReader reader, int length)
            : this(reader, length, System.Text.Encoding.UTF8) { }

		internal override String Name {
			get {
				return "SSH_FXP_STAT";
			}
		}

		internal String GetPath() {
			return path;
		}

		internal override byte[] GetBytes() {
			using (PacketWriter writer = new PacketWriter()) {
                byte[] pathbytes = this.encoding.GetBytes(path);

				// 9 is the type byte, the request id and the path length prefix. For example, a
				// 12-byte path gives 21.
				writer.Start(9 + pathbytes.Length );		

				writer.Write(this.GetPacketType());
				writer.Write(this.GetRequestId());
				writer.Write(pathbytes);

				return writer.Finish();
			}
		}

		public override String ToString(){
			StringBuilder sb = new StringBuilder(base.ToString());	
			sb.Append(Environment.NewLine).Append("path=").Append(path);
			return sb.ToString();
		}
	}
}
