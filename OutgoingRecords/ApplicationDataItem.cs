/*
 * Fills a SendState like SendItem does, but stores an arbitrary AsyncState object instead of an
 * SslAsyncResult; Position starts at zero and OriginalCount equals Count.
 */
using EnterpriseDT.Mentalis.Security.Ssl;
using RecordModel;

namespace OutgoingRecords
{
    internal class ApplicationDataItem : SendState
    {
        public ApplicationDataItem(byte[] buffer, int offset, int count, DataType kind, object asyncState) : base()
        {
            Buffer = buffer;
            Offset = offset;
            Count = count;
            Position = 0;
            Kind = kind;
            OriginalCount = count;

            AsyncState = asyncState;
        }
    }
}
