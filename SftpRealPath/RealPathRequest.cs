/*
 * Builds and parses SFTP realpath requests (packet type 16) that carry one path. The outgoing
 * constructor keeps the path as a string and encodes it only in GetBytes. The reading constructors
 * decode it from the stream with the given encoding, UTF-8 by default, so both ends must use the
 * same encoding.
 */
using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
namespace SftpRealPath
{
	/// <summary>
	/// SSH_FXP_REALPATH request
	/// </summary>
	class RealPathRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage {

		private String originalPath;
        private Encoding encoding;

		public RealPathRequest(uint requestId, string path, System.Text.Encoding encoding)
			: base(16) {
			SetRequestId(requestId);
			originalPath = path;
			this.encoding = encoding;
		}

		internal RealPathRequest(SSHDataReader reader, int length, System.Text.Encoding encoding)
			: base(16, length)	{
			SetRequestId(reader.ReadUInt32());
			this.encoding = encoding;
			originalPath = encoding.GetString(reader.ReadString());
		}

        internal RealPathRequest(SSHDataReader reader, int length)
            : this(reader, length, System.Text.Encoding.UTF8) { }

		internal override String Name {
			get {
				return "SSH_FXP_REALPATH";
			}
		}

		internal String GetPath() {
			return originalPath;
		}

		internal override byte[] GetBytes() {
			PacketWriter writer = new PacketWriter();
            byte[] pathByte = encoding.GetBytes(originalPath);

			// The 9 covers the type byte, the 4-byte request id and the path's 4-byte length
			// prefix; for "/tmp" in UTF-8 that gives 9 + 4 = 13.
			writer.Start(9 + pathByte.Length);

			writer.Write(this.GetPacketType());
			writer.Write(this.GetRequestId());
			writer.Write(pathByte);
			return writer.Finish();
		}

        public override String ToString(){
            StringBuilder sb = new StringBuilder(base.ToString());	
            sb.Append(Environment.NewLine).Append("originalPath=").Append(originalPath);
            return sb.ToString();
        }
	}
}
