/*
 * Value type that pairs an SslStatus with one byte array as a single result.
 */
using EnterpriseDT.Mentalis.Security.Ssl;

namespace StatusBuffers
{
    internal struct StatusBuffer
    {
        public SslStatus Status;
        public byte[] Buffer;

        public StatusBuffer(SslStatus status, byte[] buffer)
        {
            Status = status;
            Buffer = buffer;
        }
    }
}
