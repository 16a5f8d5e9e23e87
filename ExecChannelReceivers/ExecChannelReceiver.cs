/*
 * Collects the output of a remote command run over an SSH channel and tracks the channel's state
 * for a caller that polls it. WriteData and the callbacks append ordinary data, extended data and
 * channel error text into one MemoryStream, and set the ready, closed, eof and normal flags.
 * CanRead, IsEndOfStream, IsNormal and GetOutputText read those back. Text is decoded with the
 * encoding given to the constructor, or UTF-8 if none is given.
 */
using System.Runtime.CompilerServices;
using System;
using System.IO;
using System.Text;

using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util.Debug;

namespace ExecChannelReceivers
{
    class ExecChannelReceiver : ChannelReceiver
    {
        private Encoding encoding;
        private MemoryStream output = new MemoryStream();

        private bool ready = false;
        private bool closed = false;
        private bool eof = false;
        /// <summary>
        /// Stays true until extended data or a channel error arrives, after which IsNormal reports
        /// false.
        /// </summary>
        private bool normal = true;

        public ExecChannelReceiver(Encoding enc)
            : base()
        {
            encoding = enc;
        }

        public ExecChannelReceiver()
            : base()
        {
            encoding = Encoding.UTF8;
        }

        public string GetProtocolName()
        {
            return "SSH";
        }

        public void WriteData(byte[] bytes, int off, int len)
        {
            output.Write(bytes, off, len);
        }

        /// <summary>
        /// Returns true once the channel is ready, even if it closed afterwards. A close that
        /// arrives before ready raises an SFTPException instead of returning false, so a waiting
        /// caller stops polling.
        /// </summary>
        internal bool CanRead()
        {
            lock (this)
            {
                if (ready) return true;
                if (closed)
                    throw new EnterpriseDT.Net.Ftp.Ssh.SFTPException("Channel closed unexpectedly");

                return false;
            }
        }

        internal bool IsEndOfStream()
        {
            lock (this) { return eof || closed; }
        }

        internal bool IsNormal()
        {
            lock (this) { return normal; }
        }

        internal string GetOutputText()
        {
            // MemoryStream.ToArray still works after the stream is closed, so the text can be read
            // after OnClose or OnDisconnect.
            byte[] buf = output.ToArray();
            return encoding.GetString(buf);
        }

        public void OnDebug(bool ignoreFlag, byte[] msg)
        {
            log.Debug("SSH_MSG_DEBUG message received [" + Encoding.ASCII.GetString(msg) + "]");
        }

        public void OnIgnore(byte[] msg)
        {
            log.Debug("SSH_MSG_IGNORE message received");
        }

        public void OnError(Exception e, string msg)
        {
            log.Error(msg, e);
        }

        public void OnClose()
        {
            lock (this)
            {
                closed = true;
                output.Close();
            }
            log.Debug("Channel closed");
        }

        public void OnEof()
        {
            eof = true;
            log.Debug("Channel EOF");
        }

        public void OnExtendedData(int type, byte[] data)
        {
            log.Debug("Extended data received");
            output.Write(data, 0, data.Length);
            // Extended data goes into the same output as ordinary data, so only this flag records
            // that it arrived.
            normal = false;
        }

        public void OnDisconnect(int reasonCode, string reason)
        {
            lock (this)
            {
                closed = true;
                output.Close();
            }

            log.Debug("Connection closed: " + reason + " (code=" + reasonCode + ")");
        }

        public void OnUnknownMessage(byte cmd, byte[] data)
        {
            log.Debug("Unknown Message " + cmd);
        }

        public void OnReady()
        {
            lock (this)
            {
                ready = true;
            }
        }

        public void OnChannelError(Exception e, string msg)
        {
            log.Error("Received channel error: " + msg);
            // The error text itself is appended to the output in the receiver's encoding, so it
            // appears in GetOutputText.
            byte[] txtbuf = encoding.GetBytes(msg);
            output.Write(txtbuf, 0, txtbuf.Length);

            normal = false;
        }

        /// <summary>
        /// Method called when connection is requested back
        /// by the server.  This method allows us to decide
        /// whether we will accept and handle the new connection
        /// </summary>
        public ConnectionParams CreateChannelInfo
            (string bind_address, int port,
             string remote_origin, int remport)
        {
            // Every such request is declined: the returned parameters are disabled and carry no
            // address, host or port.
            return new ConnectionParams
            {
                IsEnabled = false,
                Address = null,
                Port = 0,
                Host = null
            };
        }

        public void OnMessageReceived
            (byte cmd, byte[] data, int seq, int want)
        {
                
        }

        public void OnChannelMessage
           (ChannelReceiver c, ChannelMessageInfo cd)
        {
            
        }

        private static Logger log
             = Logger.GetLogger("ExecChannelReceiver");
    }
}
