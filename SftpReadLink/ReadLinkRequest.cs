using System;
using System.Text;
namespace SftpReadLink
{
	/// <summary>
	/// SSH_FXP_READLINK request
	/// </summary>
	class ReadLinkRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage  {

		private String linkPath;
		/// <summary>
		/// Decides how the path becomes bytes on the wire; it must match what the server expects.
		/// </summary>
		private Encoding encoding;

		internal override String Name {
			get {
				return "SSH_FXP_READLINK";
			}
		}
	
		/// <summary>
		/// Create a message to read a symlink (request-id = requestId)
		/// </summary>
		/// <param name="requestId">The file request id</param>
		/// <param name="path">The path</param>
		/// <param name="encoding">Character encoding</param>
		public ReadLinkRequest(
			uint requestId,  
			String path, Encoding encoding) 
			: 
			base(19) {
			SetRequestId(requestId);
			linkPath = path;
			this.encoding = encoding;
		}

		/// <summary>
		/// Serialize member variables and generate the message as a byte array
		/// </summary>
		/// <returns>the message as a byte array</returns>
		internal override byte[] GetBytes() {
			PacketWriter writer = new PacketWriter();
			// The path is encoded once here so that the size passed to Start matches the bytes
			// written.
			byte[] val = this.encoding.GetBytes(linkPath);

			// 9 is the type byte, the request id and the path's length prefix. For example, a
			// 10-byte encoded path gives 19.
			writer.Start(9 + val.Length);		
			writer.Write(this.GetPacketType());
			writer.Write(this.GetRequestId());
			writer.Write(val);
			return writer.Finish();
		}

        public override String ToString(){
            StringBuilder sb = new StringBuilder(base.ToString());	
            sb.Append(Environment.NewLine).Append("path=").Append(linkPath);
            return sb.ToString();
        }
	}
}
