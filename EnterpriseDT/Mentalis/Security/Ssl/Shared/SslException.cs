using System;
using System.Runtime.Serialization;

namespace EnterpriseDT.Mentalis.Security.Ssl.Shared
{
    [Serializable]
    public class
        SslException : Exception {

        /// <summary>
        /// Kept as the enum but exposed only as its member name through the AlertDescription
        /// property.
        /// </summary>
        private AlertDescription m_AlertDescription;

        /// <summary>
        /// Needed for serialization.
        /// </summary>
        protected SslException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}

        /// <summary>
        /// Has no inner exception; the other constructor wraps a cause and records the alert.
        /// </summary>
        internal SslException(AlertDescription description, string message)
            : this(null, description, message) {
        }
        internal SslException(Exception e, AlertDescription description, string message)
            : base(message, e) {
            m_AlertDescription = description;
        }

        /// <summary>
        /// Gets the <see cref="AlertDescription" /> description of the exception.
        /// </summary>
        /// <value>The <see cref="AlertDescription" /> description of the exception.</value>
        public string AlertDescription {
            get {
                return m_AlertDescription.ToString();
            }
        }
    }
}
