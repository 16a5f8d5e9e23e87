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
        /// <summary>
        /// Reads a SEQUENCE whose first element is an OCTET STRING (tag 4). A second OCTET STRING
        /// is optional.
        /// </summary>
        public static KeyBlob Decode(VZIqSj4fcWgNLCBpdwZ.DerReader reader)
        {
            reader.qqk4TiJU0Y(48);               // BER Structure
            int len = reader.QK44tWOnFZ();       // BER Length
            reader.qqk4TiJU0Y(4);                // Blob Type
            byte[] d = reader.S4O4xeJpeu();       // Blob Data

            // The second value is read only when more data remains and the next tag is an OCTET
            // STRING. Otherwise the secondary data stays null.
            if (reader.vrW4CYC5xy() && reader.fcB4d6sQhK() == 4)
            {
                byte[] s = reader.S4O4xeJpeu();

                return new KeyBlob(d, s);
            }
            else
                return new KeyBlob(d);
        }

        public static void Encode(t1e6O64oAHisTkIgmdd.DerWriter writer, KeyBlob keys)
        {
            writer.FTB4034iyt(48);                // BER Structure
            writer.FTB4034iyt(4);                 // Blob Type

            writer.QyN4e0WCMx(keys.GetData());

            // Null and empty secondary data are both omitted. After decoding, either one comes
            // back as null.
            if (keys.GetSecondaryData() != null && keys.GetSecondaryData().Length > 0)
            {
                writer.FTB4034iyt(4);
                writer.QyN4e0WCMx(keys.GetSecondaryData());
            }
        }
    }
}
