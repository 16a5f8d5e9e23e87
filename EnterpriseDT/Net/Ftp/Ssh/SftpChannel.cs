/*
 * Receives SSH channel events for an SFTP session. Raw channel data goes to a SftpMessageReceiver,
 * messages handed to WriteMessage are added to the message store, and errors and disconnects are
 * recorded in that store. The SFTP property must be set before data, errors, EOF or close arrive,
 * because those handlers call into the subsystem. Message parsing also uses the subsystem's
 * filename encoding.
 */
using System;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace EnterpriseDT.Net.Ftp.Ssh
{
    class SFTPChannelReceiver : SSHConnectionReceiver, ISSHChannelEventReceiver
    {
        private static Logger log = Logger.GetLogger("SFTPChannelReceiver");
        internal SFTPChannelReceiver(SFTPMessageStore store) : base()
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
                // The channel state is checked before the flag, so a closed channel raises an
                // exception instead of reporting that the end has not yet been reached.
                if (Closed) throw new SFTPException("Channel closed unexpectedly");
                return zClosed;
            }
        }

        internal SFTPSubsystem SFTP
        {
            set { zSFTP = value; }
        }

        public SFTPMessage ReadMessage(byte[] permanentBuffer)
        {
            return SFTPMessageParser.Parse(permanentBuffer, zSFTP.FilenameEncoding);
        }
        public SFTPMessage ReadMessage(byte[] permanentBuffer, int offset, int length)
        {
            return SFTPMessageParser.Parse(permanentBuffer, offset, length, zSFTP.FilenameEncoding);
        }

        public void WriteMessage(SFTPMessage message)
        {
            zStore.Add(message);
        }

        public override void OnError(Exception t, string msg)
        {
            base.OnError(t, msg);
            // After the base class has handled the error, the exception is also passed to both the
            // store and the subsystem.
            zStore.SetException(t);
            zSFTP.SetError(t);
        }

        public void OnChannelClosed()
        {
            log.Debug("Channel closed");
            zSFTP.SetError(null);
            zSFTP.CloseWithReason("");
        }

        /// <summary>
        /// The base handling runs first; the store is then told of the disconnect with its status
        /// code and text.
        /// </summary>
        public override void OnConnectionClosed(int status, string val)
        {
            base.OnConnectionClosed(status, val);
            zStore.SetDisconnected(new DisconnectInfo(status, val));
        }

        public void OnChannelEOF()
        {
            // End of data from the peer closes the whole subsystem rather than only setting the
            // EOF flag.
            zSFTP.Close();
            log.Debug("Channel EOF");
        }

        public void OnData(byte[] buffer, int offset, int length)
        {
            // Data is handed on exactly as it arrives, with the same offset and length.
            zAssembly.Append(buffer, offset, length);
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

        public void OnMiscPacket(byte messageId, byte[] buffer, int start, int len)
        {
        }

        public void OnChannelReady()
        {
            log.Debug("Channel ready");
        }

        private SftpMessageReceiver zAssembly;
        private SFTPMessageStore zStore;
        private bool zClosed = false;
        private SFTPSubsystem zSFTP;
    }
}
