using System;
using EnterpriseDT.Net.Ftp.Ssh;
namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// Indicates an error during the SFTP authentication process
    /// </summary>
    [Serializable]
    public class SFTPAuthenticationException : SFTPException
    {
        /// <summary>
        /// Constructor which takes error string
        /// </summary>
        /// <param name="msg">error message</param>
        public SFTPAuthenticationException(String msg) : base(msg) { }
    }
}
