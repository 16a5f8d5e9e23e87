using System;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using Sftp;
using SftpConnection;
using SftpMessageStore;
using SshConnectionReceivers;

namespace SftpChannels
{
    class SftpChannel : SshConnectionReceiver, ISftpMessageChannel, ChannelReceiver
    {
        private static Logger log = Logger.GetLogger("SFTPChannelReceiver");
        /// <summary>
        /// Incoming data is assembled into messages by the receiver, and outgoing messages are
        /// queued in the store.
        /// </summary>
        internal SftpChannel(MessageStore store) : base()
        {
            zAssembly = new SftpMessageReceiver(this);
            zStore = store;
        }

        public string GetChannelName()
        {
            return "SFTP";
        }

        internal bool GetEofReceived()
        {
            lock (this)
            {
                if (IsConnectionClosed()) throw new SFTPException("Channel closed unexpectedly");
                return zClosed;
            }
        }

        internal SftpSubsystem SFTP
        {
            set { zSFTP = value; }
        }

        public SFTPMessage ReadMessage(byte[] permanentBuffer)
        {
            // Decoding uses the subsystem's path encoding, so SFTP must be set before any message
            // is read.
            return SftpMessageParser.ba8jX46Q1J(permanentBuffer, zSFTP.PathEncoding);
        }
        public SFTPMessage ReadMessage(byte[] permanentBuffer, int offset, int length)
        {
            return SftpMessageParser.bAnj9r7m5S(permanentBuffer, offset, length, zSFTP.PathEncoding);
        }

        public void WriteMessage(SFTPMessage message)
        {
            zStore.Add(message);
        }

        /// <summary>
        /// The error is sent to the base class, the store and the subsystem, so both queued writers
        /// and pending readers are woken.
        /// </summary>
        public override void OnError(Exception t, string msg)
        {
            base.OnError(t, msg);
            zStore.SetException(t);
            zSFTP.qniM47cg4W(t);
        }

        public void OnChannelClosed()
        {
            log.Debug("Channel closed");
            // Passing null signals a normal close rather than an error.
            zSFTP.qniM47cg4W(null);
            zSFTP.J8soNRoxxq().dfoZCdZdkk5("");
        }

        public override void OnStatus(int status, string val)
        {
            base.OnStatus(status, val);
            // Recording the disconnect in the store lets pending operations see the status and
            // reason.
            zStore.SetDisconnected(new DisconnectInfo(status, val));
        }

        public void OnEof()
        {
            // Remote EOF closes the whole subsystem, because no more replies can arrive.
            zSFTP.Close();
            log.Debug("Channel EOF");
        }

        public void OnData(byte[] buffer, int offset, int length)
        {
            zAssembly.raZjUQckJR(buffer, offset, length);
        }

        public void OnExtendedData(int type, byte[] buffer)
        {
            log.Debug("Extended data received");
        }

        public void MarkEof()
        {
            lock (this)
            {
                zClosed = true;
            }
        }

        public void OnChannelError(Exception exception, string msg)
        {
            log.Error("Received channel error: " + msg);
        }

        public void OnUnhandledMessage(byte messageId, byte[] buffer, int start, int len)
        {
        }

        private SftpMessageReceiver zAssembly;
        private MessageStore zStore;
        private bool zClosed = false;
        private SftpSubsystem zSFTP;
    }
}
