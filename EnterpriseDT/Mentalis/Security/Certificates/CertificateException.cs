using System;
using System.Runtime.Serialization;

namespace EnterpriseDT.Mentalis.Security.Certificates
{
    /// <summary>
    /// Represents a certificate exception.
    /// </summary>
    [Serializable()]
    public class CertificateException : Exception
    {
        /// <summary>
        /// Constructs a new <see cref="CertificateException"/> object.
        /// </summary>
        public CertificateException() : base() { }

        /// <summary>
        /// Constructs a new <see cref="CertificateException"/> object.
        /// </summary>
        /// <param name="message">The message the exception must contain.</param>
        public CertificateException(string message) : base(message) { }

        /// <summary>
        /// Constructs a new <see cref="CertificateException"/> object.
        /// </summary>
        /// <param name="message">The message the exception must contain.</param>
        /// <param name="inner">An inner exception that must be included.</param>
        public CertificateException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Constructs a new <see cref="CertificateException"/> object.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> object to use.</param>
        /// <param name="context">The <see cref="StreamingContext"/> object to use.</param>
        protected CertificateException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
