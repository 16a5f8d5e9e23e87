using System.Security.Cryptography;

using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util.Debug;

namespace ExecChannels
{
    class ExecChannel : hjlZmao7Nh5cI4MhPVn.ScpChannelBase
    {
        public ExecChannel(GbVZTVMwo02uCbmtWl5.ChannelHost tunnel, int mtu)
            : base(tunnel, ChannelType.Exec, mtu)
        {

        }

        internal override bool IsClosed
        {
            // The channel counts as closed only when both flags are set.
            get { return zjpvoFqvOP && CE1vLBD0Gg; }
        }

        private static Logger log = Logger.GetLogger("ExecChannel");
    }
}
