/*
 * Holds one or two raw byte arrays and reads or writes them as a SEQUENCE (tag 48) of OCTET STRING
 * items (tag 4).
 */
using EnterpriseDT.Util;

namespace KeyBlobs
{
    class KeyBlob
    {
        #region Members

        private byte[] d;
        private byte[] s;

        #endregion

        #region Constructors

        public KeyBlob(byte[] d, byte[] s = null)
        {
            this.d = d;
            this.s = s;
        }

        #endregion

        #region Accessors

        public byte[] GetData()
        {
            return d;
        }

        public byte[] GetSecondaryData()
        {
            return s;
        }

        #endregion
        public static KeyBlob Decode(DerReader reader)
        {
            reader.ExpectByte(48);               // BER Structure
            int len = reader.ReadLength();       // BER Length
            reader.ExpectByte(4);                // Blob Type
            byte[] d = reader.ReadLengthPrefixed();       // Blob Data

            // The second item is optional: it is read only when bytes remain and the next byte is
            // the OCTET STRING tag. Otherwise the secondary data stays null.
            if (reader.HasMore() && reader.PeekByte() == 4)
            {
                byte[] s = reader.ReadLengthPrefixed();

                return new KeyBlob(d, s);
            }
            else
                return new KeyBlob(d);
        }

        public static void Encode(DerWriter writer, KeyBlob keys)
        {
            writer.WriteByte(48);                // BER Structure
            writer.WriteByte(4);                 // Blob Type

            writer.WriteLengthPrefixed(keys.GetData());

            // A null or empty secondary array is left out entirely, so such a blob decodes back
            // with null secondary data.
            if (keys.GetSecondaryData() != null && keys.GetSecondaryData().Length > 0)
            {
                writer.WriteByte(4);
                writer.WriteLengthPrefixed(keys.GetSecondaryData());
            }
        }
    }
}
