using System;
namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// Indicates the SFTP connection was unexpectedly closed
    /// </summary>
    [Serializable]
    public class SFTPClosedException : SFTPException
    {
        /// <summary>
        /// Constructor which takes error string
        /// </summary>
        /// <param name="msg">error message</param>
        public SFTPClosedException(String msg) : base(msg) { }
    }
}
