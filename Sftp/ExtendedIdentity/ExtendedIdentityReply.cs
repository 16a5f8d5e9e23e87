using EnterpriseDT.Net.Ftp.Ssh;
using Sftp.ExtendedReplies;

namespace Sftp.ExtendedIdentity
{
    /// <summary>
    /// Extended reply carrying a software identity.
    /// </summary>
    class ExtendedIdentityReply : ExtendedReplyMessage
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
        public ExtendedIdentityReply(uint id, SoftwareIdentity identity)
            : base(201)
        {
            // The request id must be set here because the base constructor used takes only the
            // type.
            SetRequestId(id);
            SetIdentity(identity);
        }

        /// <summary>
        /// Return the SFTPMessage as a byte[].
        /// </summary>
        internal override byte[] ToBytes()
        {
            // A null error code is passed, since an extended reply carries no error code.
            return GetIdentity().ToByteArray(null, GetMessageType(), GetRequestId());
        }
    }
}
