using System;
namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// Indicates an error reading data from an SFTP file
    /// </summary>
    [Serializable]
    public class SFTPReadMismatchException : System.IO.IOException
    {
        /// <summary>
        /// Constructor which takes error string
        /// </summary>
        /// <param name="msg">error message</param>
        public SFTPReadMismatchException(String msg) : base(msg) { }
    }
}
