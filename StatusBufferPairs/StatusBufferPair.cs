/*
 * Value type that pairs an SslStatus with two byte arrays, so a method can return a status and two
 * buffers as one result.
 */
using EnterpriseDT.Mentalis.Security.Ssl;

namespace StatusBufferPairs
{
    internal struct StatusBufferPair
    {
        public SslStatus Status;
        public byte[] FirstBuffer;
        public byte[] SecondBuffer;

        public StatusBufferPair(SslStatus status, byte[] firstBuffer, byte[] secondBuffer)
        {
            Status = status;
            FirstBuffer = firstBuffer;
            SecondBuffer = secondBuffer;
        }
    }
}
