/*
 * Opens an exec-type channel on the shared SCP channel base and counts it closed only when a close
 * has been both received and sent.
 */
using System.Security.Cryptography;

using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util.Debug;

namespace ExecChannels
{
    class ExecChannel : ScpChannelBase
    {
        public ExecChannel(ChannelHost tunnel, int mtu)
            : base(tunnel, ChannelType.Exec, mtu)
        {

        }

        internal override bool IsClosed
        {
            get { return closeReceived && closeSent; }
        }

        private static Logger log = Logger.GetLogger("ExecChannel");
    }
}
