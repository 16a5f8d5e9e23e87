/*
 * Receives events for an SCP channel and writes incoming bytes into the ReceiveBuffer set through
 * SetDataSink. Bytes that arrive while no sink is set are dropped with a warning. Closing the
 * channel closes the sink and detaches it, and a channel error is stored in the sink. End of
 * transfer is tracked by a flag that MarkEof sets and GetEofReceived reads, both under a lock on
 * this object.
 */
using System;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace EnterpriseDT.Net.Ftp.Ssh
{
    internal class SCPChannelReceiver : ISSHChannelEventReceiver
    {
        private static Logger log = Logger.GetLogger("SCPChannelReceiver");

        private SSHConnectionReceiver zTerminal;
        private ReceiveBuffer zReadBuffer = null;
        private bool zClosed=false;

        public SCPChannelReceiver(SSHConnectionReceiver a)
        {
            zTerminal = a;
        }

        internal ReceiveBuffer GetDataSink()
        {
            return zReadBuffer;
        }

        internal void SetDataSink(ReceiveBuffer value)
        {
            zReadBuffer = value;
        }

        internal bool GetEofReceived()
        {
            lock(this) 
            {
                // The connection state is checked before the flag, so a dropped connection raises
                // an exception rather than reporting that the end has not yet been reached.
                if (zTerminal.Closed) throw new EnterpriseDT.Net.Ftp.Ssh.SFTPException("Connection closed unexpectedly");  
                return zClosed; 
            }
        }

        public string GetChannelName()
        {
            return "SCP";
        }

        public void OnData(byte[] buffer, int offset, int length)
        {
            log.Debug("OnData(len=" + length + ")");
            if (zReadBuffer != null) zReadBuffer.Write(buffer, offset, length);
            else log.Warn("Null buffer!");
        }
        public void OnChannelClosed()
        {
            log.Debug("Channel closed");
            if (zReadBuffer != null)
            {
                zReadBuffer.Close();
                // The sink is detached after closing, so later OnData calls only log a warning
                // instead of writing into a closed buffer.
                zReadBuffer = null;
            }
        }
        public void OnChannelEOF()
        {
            log.Debug("Channel EOF");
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
            if (zReadBuffer != null) zReadBuffer.SetError(exception);
        }
        public void OnMiscPacket(byte messageId, byte[] buffer, int start, int len)
        {
        }
        public void OnChannelReady()
        {
        }
    }
}
