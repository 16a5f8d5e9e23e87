/*
 * Receives connection-level events for an SSH session, logging debug, ignore, error and unknown
 * messages, and answers keyboard-interactive prompts from a configured list. SetPrompts supplies
 * the list that ExpandPaths matches against. OnStatus marks the connection closed, which
 * IsConnectionClosed then reports.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;

using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;

namespace SshConnectionReceivers
{
    class SshConnectionReceiver : ITransferListener
    {
        private EnterpriseDT.Net.Ftp.Ssh.SSHAuthPrompt[] prompts = null;

        internal SshConnectionReceiver() { }

        private bool closed = false;

        internal bool IsConnectionClosed()
        {
            return closed;
        }

        internal EnterpriseDT.Net.Ftp.Ssh.SSHAuthPrompt[] GetPrompts()
        {
            return prompts;
        }

        internal void SetPrompts(EnterpriseDT.Net.Ftp.Ssh.SSHAuthPrompt[] value)
        {
            prompts = value;
        }

        public void OnMessage(bool ignoreFlag, byte[] msg)
        {
            log.Debug("SSH_MSG_DEBUG message received [" + Encoding.ASCII.GetString(msg) + "]");
        }

        public void OnPacket(byte[] msg)
        {
            log.Debug("SSH_MSG_IGNORE message received");
        }

        /// <summary>
        /// Each server prompt is compared, ignoring case, with every configured prompt text, and
        /// the first configured text contained in it supplies the answer. For server prompts
        /// "Verification code:" and "Password:" with one configured prompt "password" answering pw,
        /// the result is null, pw. With no list configured, an empty array comes back whatever the
        /// prompt count.
        /// </summary>
        public string[] ExpandPaths(string[] prompt)
        {
            if (prompts == null)
                return new string[0];

            System.Collections.ArrayList responses = new System.Collections.ArrayList();
            for (int i = 0; i < prompt.Length; i++)
            {
                responses.Add(null);
                for (int j = 0; j < prompts.Length; j++)
                {
                    // A server prompt that matches nothing keeps a null entry (no answer), so the
                    // result stays the same length as the prompt array and keeps positional alignment.
                    if (prompt[i].ToUpper().IndexOf(prompts[j].Prompt.ToUpper()) >= 0) 
                    {
                        responses[i] = prompts[j].Response;
                        break;
                    }
                }
            }

            return (string[])responses.ToArray(typeof(string));
        }

        public virtual void OnError(Exception e, string msg)
        {
            log.Error(msg, e);
        }

        public virtual void OnStatus(int code, string reason)
        {
            // Any status call marks the connection closed, whatever its code.
            closed = true;
            log.Debug("Connection closed: " + reason + " (code=" + code + ")");
        }

        public void OnChannelData(byte cmd, byte[] data)
        {
            log.Debug("Unknown Message " + cmd);
        }

        /// <summary>
        /// Method called when connection is requested back
        /// by the server.  This method allows us to decide
        /// whether we will accept and handle the new connection
        /// </summary>
        public ConnectionParams ParseConnectionParams
             (string bind_address, int port,
              string remote_origin, int remport)
        {
            // Every server-initiated connection request is declined: the parameters are disabled
            // and carry no address, host or port.
            return new ConnectionParams
            {
                IsEnabled = false,
                Address = null,
                Port = 0,
                Host = null
            };
        }

        public void ApplyOptions
              (ChannelReceiver c, ChannelMessageInfo cd)
        {
             
        }

        private static Logger log
             = Logger.GetLogger("SSHConnectionReceiver");
    }
}
