/*
 * An SslException for handshake failures that also carries the CertificateVerifier involved,
 * exposed through CertificateChain alongside the alert description and message.
 */
using System;
using CertificateValidation;

namespace EnterpriseDT.Mentalis.Security.Ssl.Shared
{
    [Serializable]
    internal class SslHandshakeException : SslException
    {
        private CertificateVerifier chain;

        /// <summary>
        /// No inner exception is passed.
        /// </summary>
        internal SslHandshakeException(AlertDescription description, string message, CertificateVerifier chain)
            : base(null, description, message)
        {
            this.chain = chain;
        }

        internal CertificateVerifier CertificateChain
        {
            get
            {
                return chain;
            }
        }
    }
}
