/*
 * Mutable record of one pending send: the buffer slice, progress counters, data kind, and either
 * an async state object or an SslAsyncResult.
 */
using EnterpriseDT.Mentalis.Security.Ssl;
using Async;

namespace RecordModel
{
    internal class SendState
    {
        public int Remaining;
        public byte[] Buffer;
        public int Offset;
        public int Count;
        public int Position;
        public int OriginalCount;
        public DataType Kind;
        public object AsyncState;
        public SslAsyncResult AsyncResult;
    }
}
