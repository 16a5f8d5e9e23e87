/*
 * Holds an SFTP symbolic-link request with two paths, either built for sending or parsed from a
 * reader, and serialized by ToByteArray as length, type, request id, then LinkPath and TargetPath
 * as length-prefixed strings.
 */
using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to create a symbolic link
	/// </summary>
	internal class SshFxpSymlink : SFTPMessage {


		internal override string Name {
			get {
				return "SSH_FXP_SYMLINK";
			}
		}

		internal string LinkPath {
			get {
				return linkpath;
			}
		}

		internal string TargetPath {
			get {
				return targetpath;
			}
		}

		private string linkpath;
		private string targetpath;
		private Encoding encoding;

		/// <summary>
		/// Construct a new SshFxpSymlink object
		/// </summary>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="linkpath">The link path</param>
		/// <param name="targetpath">The target path</param>
		/// <param name="encoding">The text encoding</param>
		public SshFxpSymlink(uint requestId, string linkpath, string targetpath, Encoding encoding) : base(MessageCodes.SSH_FXP_SYMLINK) {
			// The arguments are stored crossed: the targetpath argument becomes linkpath, which is
			// written first on the wire, and the linkpath argument becomes targetpath.
			RequestID = requestId;
			this.linkpath = targetpath;
			this.targetpath = linkpath;
			this.encoding = encoding;
		}

		internal SshFxpSymlink(SSHDataReader reader, int length, Encoding encoding) : base(MessageCodes.SSH_FXP_SYMLINK, length) {
			RequestID = reader.ReadUInt32();
			this.encoding = encoding; // must be before encoding.GetString
			// No swap is made when reading, so for a parsed message LinkPath is simply the first
			// string read and TargetPath the second.
			linkpath = encoding.GetString(reader.ReadString());
			targetpath = encoding.GetString(reader.ReadString());
		}

		internal SshFxpSymlink(SSHDataReader reader, int length)
			: this(reader, length, Encoding.UTF8){
		}

		internal override byte[] ToByteArray() {		
			SSH2DataWriter writer = new SSH2DataWriter();
			byte[] linkPathBytes = encoding.GetBytes(linkpath);
			byte[] targetPathBytes = encoding.GetBytes(targetpath);
			// Beyond the 9 bytes for the type, the request id and the first length prefix, the
			// second string's prefix adds 4; paths of 3 and 4 bytes give 20.
			writer.Write(9 + linkPathBytes.Length + 4 + targetPathBytes.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
			writer.WriteAsString(linkPathBytes);
			writer.WriteAsString(targetPathBytes);
			return writer.ToByteArray();
		}

		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("linkpath=").Append(linkpath);
			buf.Append(Environment.NewLine).Append("targetpath=").Append(targetpath);
			return buf.ToString();
		}
	}
} 
