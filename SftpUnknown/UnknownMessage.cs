/*
 * Stands for an SFTP message whose type is not otherwise handled: the base gets type 255, and the
 * received type byte is kept in messageType. Reading from a stream takes only the request id.
 */
using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
namespace SftpUnknown
{
	class UnknownMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage  {

		private byte messageType=0 ;

		internal override String Name {
			get {
				return "SSH_FXP_UNKNOWN";
			}
		}


		internal byte GetMessageType() {
			return messageType;
		}

		public UnknownMessage (byte mtype,
			EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader reader,
			int length) : base(255,length)	{
				messageType = mtype;
				SetRequestId(reader.ReadUInt32());
		}

		public UnknownMessage (byte mtype,
			uint reqid,
			int length) : base(255,length)	{
				messageType = mtype;
				SetRequestId(reqid);
		}

		public override String ToString () {
			// Prints the stored type rather than 255 and does not call base.ToString.
			StringBuilder sb = new StringBuilder("Name=");
			sb.Append(Name).Append(",").Append("Type=").Append (
				messageType).Append(",").Append("RequestID=").Append(
				GetRequestId());
			return sb.ToString();
		}
	}
}
