/*
 * Fills a SendState for one send request, tying the caller's buffer slice and data kind to an
 * SslAsyncResult, with Position at zero and OriginalCount equal to Count.
 */
using EnterpriseDT.Mentalis.Security.Ssl;
using RecordModel;
using Async;

namespace HandshakeRecords
{
    internal class SendItem : SendState
    {
        public SendItem(byte[] buffer, int offset, int count, DataType kind, SslAsyncResult asyncResult) : base()
        {
            Buffer = buffer;
            Offset = offset;
            Count = count;
            Position = 0;
            Kind = kind;
            OriginalCount = count;

            AsyncResult = asyncResult;
        }
    }
}
