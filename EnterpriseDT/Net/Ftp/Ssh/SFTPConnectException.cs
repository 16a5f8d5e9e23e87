using System;
namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// Indicates an error during the SFTP connection process
    /// </summary>
    [Serializable]
    public class SFTPConnectException : SFTPException
    {
        /// <summary>
        /// serverReply is the complete string replied by the server
        /// </summary>
        private string serverReply;

        /// <summary>
        /// Constructor which takes error and server string
        /// </summary>
        /// <param name="msg">error message</param>
        /// <param name="serverReply">server reply</param>
        public SFTPConnectException(String msg, String serverReply) : base(msg) { this.serverReply = serverReply; }

        /// <summary>
        /// Get the reply from the server
        /// </summary>
        /// <value>Server reply</value>
        public string ServerReply
        {
            // The full server reply text, kept so callers can report why the connection failed.
            get
            {
                return serverReply;
            }
        }
    }
}
