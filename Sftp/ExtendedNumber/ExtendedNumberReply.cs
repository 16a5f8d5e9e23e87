using EnterpriseDT.Net.Ftp.Ssh;
using Sftp.ExtendedReplies;

namespace Sftp.ExtendedNumber
{
    /// <summary>
    /// Extended reply carrying a number.
    /// </summary>
    class ExtendedNumberReply : ExtendedReplyMessage
    {
        /// <summary>
        /// The reply number.
        /// </summary>
        private uint number;

        /// <summary>
        /// Getter for the reply number.
        /// </summary>
        internal uint GetNumber()
        {
            return number;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">The correlation id.</param>
        /// <param name="number">The reply number.</param>
        public ExtendedNumberReply(uint id, uint number)
            : base(201)
        {
            SetRequestId(id);
            this.number = number;
        }

        /// <summary>
        /// Return the SFTPMessage as a byte[].  The byte array is correctly
        /// formatted for SFTP transport.
        /// </summary>
        internal override byte[] ToBytes()
        {
            PacketWriter buf = new PacketWriter();
            // Nine bytes follow the length: 1 type byte, 4 for the request id and 4 for the
            // number.
            buf.Write(9);
            buf.WriteByte(GetMessageType());
            buf.Write(GetRequestId());
            // The number is written as a plain four-byte value with no length prefix.
            buf.Write(number);
            return buf.ToByteArray();
        }
    }
}
