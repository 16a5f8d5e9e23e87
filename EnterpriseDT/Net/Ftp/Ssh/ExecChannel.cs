/*
 * An SSH2 channel of the Exec type that counts as closed only after a close has been both received
 * and sent.
 */
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using Logger = EnterpriseDT.Util.Debug.Logger;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	internal class ExecChannel : SSH2Channel
	{
		private static Logger log = Logger.GetLogger("ExecChannel");

		public ExecChannel(SSHConnection con, int local_id) : base(con, ChannelType.Exec, local_id)
		{
		}

		internal override bool IsClosed {
			get{ return this.closeReceived && this.closeSent; }
		}
	}
}
