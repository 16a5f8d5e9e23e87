/*
 * Carries an SFTP real-path request for a single path, either built from a request id and path for
 * sending or parsed from a reader, and serialized by ToByteArray as length, type, request id and
 * the encoded path.
 */
using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {

	/// <summary>
	/// The message to request a real path of something on the server
	/// </summary>
	internal class SshFxpRealPath : SFTPMessage {

		private string originalPath;
		private Encoding encoding;

		public SshFxpRealPath(uint requestId, string path, Encoding encoding) : base(MessageCodes.SSH_FXP_REALPATH) {
			RequestID = requestId;			
			originalPath = path;
			this.encoding = encoding;
		}

		internal SshFxpRealPath(SSHDataReader reader, int length, Encoding encoding) : base(MessageCodes.SSH_FXP_REALPATH, length) {
			RequestID = reader.ReadUInt32();
			this.encoding = encoding; // must be before encoding.GetString
			originalPath = encoding.GetString(reader.ReadString());
		}

		/// <summary>
		/// Decodes the path as UTF-8 when no encoding is supplied.
		/// </summary>
		internal SshFxpRealPath(SSHDataReader reader, int length) : this(reader, length, Encoding.UTF8) {
		}

		internal override string Name {
			get {
				return "SSH_FXP_REALPATH";
			}
		}

		internal string Path {
			get {
				return originalPath;
			}
		}

		internal override byte[] ToByteArray() {
			SSH2DataWriter writer = new SSH2DataWriter();
			byte[] pathBytes = encoding.GetBytes(originalPath);
			// The 9 covers the type byte, the 4-byte request id and the path's 4-byte length
			// prefix; a 5-byte path gives 14.
			writer.Write(9 + pathBytes.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
			writer.WriteAsString(pathBytes);
			return writer.ToByteArray();
		}
		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("originalPath=").Append(originalPath);
			return buf.ToString();
		}
	}
} 
