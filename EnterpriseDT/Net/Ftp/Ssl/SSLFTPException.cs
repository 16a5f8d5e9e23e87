using System;
using EnterpriseDT.Net.Ftp;
#if NET40_OR_GREATER || NETSTANDARD2_0
#endif

namespace EnterpriseDT.Net.Ftp.Ssl
{
    [Serializable]
    public class SSLFTPException : FTPException
    {
        private SSLFTPCertificate[] certificateChain = null;

        internal SSLFTPException(string message, SSLFTPCertificate[] certificateChain, Exception innerException) : base(message, innerException)
        {
            this.certificateChain = certificateChain;
        }

        internal SSLFTPException(string message, params Object[] arguments) : base(string.Format(message, arguments))
        {
        }

        public SSLFTPCertificate[] CertificateChain
        {
            get { return certificateChain; }
        }
    }
}
