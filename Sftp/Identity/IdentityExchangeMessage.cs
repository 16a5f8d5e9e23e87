using EnterpriseDT.Net.Ftp.Ssh;

namespace Sftp.Identity
{
    /// <summary>
    /// Message carrying the software identity of this side.
    /// </summary>
    class IdentityExchangeMessage : IdentityErrorBase
    {
        /// <summary>
        /// The software identity sent.
        /// </summary>
        private SoftwareIdentity identity;

        /// <summary>
        /// Getter for the software identity.
        /// </summary>
        internal SoftwareIdentity GetIdentity()
        {
            return identity;
        }

        /// <summary>
        /// Setter for the software identity.
        /// </summary>
        internal void SetIdentity(SoftwareIdentity value)
        {
            identity = value;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">The correlation id.</param>
        /// <param name="identity">The software identity.</param>
        public IdentityExchangeMessage(uint id, SoftwareIdentity identity)
            : base(id, ErrorCodePrefix + DomainSuffix)
        {
            SetIdentity(identity);
        }

        /// <summary>
        /// Return the SFTPMessage as a byte[].
        /// </summary>
        internal override byte[] ToBytes()
        {
            // The identity writes the whole message itself, given the error code, the type and the
            // request id.
            return GetIdentity().ToByteArray(GetRequestName(), GetMessageType(), GetRequestId());
        }

        /// <summary>
        /// Print out the software identity.
        /// </summary>
        public override string ToString()
        {
            return GetIdentity().ToString();
        }

        /// <summary>
        /// Prefix of the error code.
        /// </summary>
        internal static string ErrorCodePrefix = "identity";

        /// <summary>
        ///  Messages.
        /// </summary>
        public static string EditionError = "EDITION_ERROR";
        public static string ApiVersionError = "API_VERSION_ERROR";
        public static string ClientTypeError = "CLIENT_TYPE_ERROR";
    }
}
