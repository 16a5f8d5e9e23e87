/*
 * Builds and parses SFTP symlink requests (packet type 20) with a link path and a target path.
 * Both GetBytes and the reading constructor put the link path first and the target second, while
 * the public constructor takes the target before the link name.
 */
using System;
using System.Text;
namespace SftpSymlink {
    /// <summary>
	/// SSH_FXP_SYMLINK request
	/// </summary>
	class SymlinkRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage {
		private String linkPath;
		private String targetPath;
		private Encoding encoding;

		internal override String Name {
			get {
				return "SSH_FXP_SYMLINK";
			}
		}
		
		internal String GetLinkPath() {
			return linkPath;
		}

		internal String GetTargetPath() {
			return targetPath;
		}

        public SymlinkRequest(uint requestId, 
            String targetpath, String linkname, Encoding encoding) : base(20) {
			SetRequestId(requestId);
			linkPath = linkname;
			targetPath = targetpath;
			this.encoding = encoding;
		}

		internal SymlinkRequest(EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader reader, int length, Encoding encoding) : base(20, length)	{
			SetRequestId(reader.ReadUInt32());
			this.encoding = encoding;
			linkPath = encoding.GetString(reader.ReadString());
			targetPath = encoding.GetString(reader.ReadString());
		}

        /// <summary>
        /// Falls back to UTF-8 when no encoding is given.
        /// </summary>
        internal SymlinkRequest(EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader reader, int length) : this(reader, length, System.Text.Encoding.UTF8) { }

		internal override byte[] GetBytes() {
			PacketWriter writer = new PacketWriter();
            byte[] linkpath = encoding.GetBytes(linkPath);
			byte[] targetpath = encoding.GetBytes(targetPath);
            // The 9 is the type byte, the request id and the first length prefix; the extra 4
            // prefixes the second string. Link "a" and target "bc" give 9 + 1 + 4 + 2 = 16.
            writer.Start(9 + linkpath.Length + 4 + targetpath.Length);
			writer.Write(this.GetPacketType());
			writer.Write(this.GetRequestId());
			writer.Write(linkpath);
			writer.Write(targetpath);
			return writer.Finish();
		}

        public override String ToString() {
            StringBuilder sb = new StringBuilder(base.ToString());
            sb.Append(Environment.NewLine).Append("linkpath=").Append(linkPath);
            sb.Append(Environment.NewLine).Append("targetpath=").Append(targetPath);
			return sb.ToString();
		}
	}
}
