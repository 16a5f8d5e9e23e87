using System;
namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// Indicates a general error in SFTP transfer operations
    /// </summary>
    [Serializable]
    public class SFTPException : FileTransferException
    {
        /// <summary> Status code: success </summary>
        public const int SSH_FX_OK = SshFxpStatus.SSH_FX_OK;

        /// <summary> Status code: end of file or of a directory listing </summary>
        public const int SSH_FX_EOF = SshFxpStatus.SSH_FX_EOF;

        /// <summary> Constructor can take a string.</summary>
        public SFTPException(String msg) : base(msg) { }

        /// <summary>
        /// Constructor can take a string and an error.
        /// </summary>
        /// <param name="msg">Text of error message</param>
        /// <param name="error">Error being thrown</param>
        public SFTPException(String msg, Exception error) : base(msg, error) { }

        /// <summary>
        /// Constructor can take a string and an error code
        /// </summary>
        /// <param name="msg">Text of error message</param>
        /// <param name="code">Error code of error</param>
        public SFTPException(String msg, int code) : base(msg, code) { }
    }
}
