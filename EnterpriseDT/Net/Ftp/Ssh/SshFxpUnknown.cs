using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Ssh {
	/// <summary>
	/// The message received from the FTP server that does not correspond to
	/// any known FTP request/response.
	/// </summary>
	internal class SshFxpUnknown : SFTPMessage {

		internal override string Name {
			get {
				return "SSH_FXP_UNKNOWN";
			}
		}

		internal byte UnknownType {
			get {
				return unknownType;
			}
		}

		
		private byte unknownType = 0;

		/// <summary>
		/// Construct a new SshFxpUnknown object with reader
		/// </summary>
		/// <param name="type">The type of the unknown message</param>
		/// <param name="reader"> The datastream to read from</param>
		/// <param name="length"> The size of the packet</param>
		public SshFxpUnknown(byte type, SSHDataReader reader, int length) : base(MessageCodes.SSH_FXP_UNKNOWN, length) {
			// Only the request id is consumed. Any further bytes of the packet are left in the
			// reader.
			unknownType = type;
			RequestID = reader.ReadUInt32();
		}

		/// <summary>
		/// Construct a new SshFxpUnknown object with args
		/// </summary>
		/// <param name="type">The type of the unknown message</param>
		/// <param name="requestId"> The unique id to identify the request</param>
		/// <param name="length"> The size of the packet</param>
		public SshFxpUnknown(byte type, uint requestId, int length) : base(MessageCodes.SSH_FXP_UNKNOWN, length) {
			unknownType = type;
			RequestID = requestId;
		}


		/// <summary>
		/// The base ToString is not used, and the code shown is the raw unknown type.
		/// </summary>
		public override string ToString() {
			StringBuilder buf = new StringBuilder("Name=");
			buf.Append(Name).Append(",").Append("Type=").Append(unknownType).Append(",").Append("RequestID=").Append(RequestID);
			return buf.ToString();
		}
	}
}
