using System;
using System.Text;
using EnterpriseDT.Util;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Collections.Specialized;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message to request the version of the SFTP protocol supported
	/// by a server at the start of a connection
	/// </summary>
	internal class SshFxpVersion : SFTPMessage {

		private int version;
		/// <summary>
		/// StringDictionary compares keys without regard to case, and Add throws if an extension
		/// name appears twice.
		/// </summary>
		private StringDictionary extensions = new StringDictionary();

		internal override string Name {
			get {
				return "SSH_FXP_VERSION";
			}
		}

		/// <summary>
		/// Get the version
		/// </summary>
		internal int Version {
			get {
				return version;
			}
		}

		/// <summary>
		/// Get the list of extensions
		/// </summary>
		internal StringDictionary Extensions {
			get {
				return extensions;
			}
		}

		/// <summary>
		/// Construct a new SshFxpVersion object
		/// </summary>
		/// <param name="version"> The version</param>		
		public SshFxpVersion(int version) : base(MessageCodes.SSH_FXP_VERSION) {
			this.version = version;
		}
	
		internal SshFxpVersion(SSHDataReader reader, int length) : base(MessageCodes.SSH_FXP_VERSION, length) {
			// No request id comes before the version. The version message is the only one here
			// without one.
			version = reader.ReadInt32();
			// Name and data pairs are read until the packet is used up. A truncated final pair
			// leaves the reader to fail.
			while(reader.Available > 0) {
				string extensionName = System.Text.Encoding.ASCII.GetString(reader.ReadString());
				string data = System.Text.Encoding.ASCII.GetString(reader.ReadString());
				extensions.Add(extensionName, data);
				log.Debug("Read version extension ["+extensionName+","+data+"]");
			}
		}

		/// <summary>
		/// Sends only the version with no extensions: 1 type byte plus 4 version bytes gives a
		/// length of 5.
		/// </summary>
		internal override byte[] ToByteArray() {
			SSH2DataWriter writer = new SSH2DataWriter();
			writer.Write(1 + 4);
			writer.Write(MessageCodes.SSH_FXP_VERSION);
			writer.Write(version);
			return writer.ToByteArray();
		}
		public override string ToString() {
			StringBuilder buf = new StringBuilder(base.ToString());
			buf.Append(Environment.NewLine).Append("version=").Append(version);
			buf.Append(Environment.NewLine).Append("extension count=").Append(extensions.Count);
			return buf.ToString();
		}
	}
}
