/*
 * Holds the five DSA values, prime p, subprime q, generator g, public value y and private value x,
 * and converts them to and from a DER SEQUENCE of INTEGERs. Decode reads version, p, q, g, y and x
 * in that order and keeps all but the version. Encode writes the same six items in the same order
 * inside an outer SEQUENCE.
 */
using System.Security.Cryptography;
using EnterpriseDT.Util;

namespace DsaKeys
{
    class DsaPrivateKey
    {
        #region Members

        private BigInteger p = null;
        private BigInteger q = null;
        private BigInteger g = null;
        private BigInteger y = null;
        private BigInteger x = null;

        #endregion

        #region Constructors

        public DsaPrivateKey
           (
              BigInteger p, BigInteger q, BigInteger g,
              BigInteger y, BigInteger x
           )
        {
            this.p = p;
            this.q = q;
            this.g = g;
            this.y = y;
            this.x = x;
        }

        #endregion

        public BigInteger GetGenerator()
        {
            return g;
        }

        #region Accessors

        public BigInteger GetPrime()
        {
            return p;
        }

        public BigInteger GetSubprime()
        {
            return q;
        }

        public BigInteger PublicValue
        {
            get { return y; }
        }

        public BigInteger GetPrivateValue()
        {
            return x;
        }

        #endregion

        public static DsaPrivateKey Decode(DerReader reader)
        {
            // Each ExpectByte names the tag required at that point: 48 is the SEQUENCE tag and 2
            // the INTEGER tag.
            reader.ExpectByte(48);               // BER Structure
            // The sequence length and the version are read only to move the reader past them;
            // neither is kept.
            int len = reader.ReadLength();       // BER Length
            reader.ExpectByte(2);                // BER Integer
            byte[] version = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] p = reader.ReadLengthPrefixed();      // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] q = reader.ReadLengthPrefixed();       // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] g = reader.ReadLengthPrefixed();       // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] pub_key = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] priv_key = reader.ReadLengthPrefixed();// BER Integer Data

            // Each length-prefixed byte array becomes a BigInteger, passed in the constructor
            // order p, q, g, y, x.
            return new DsaPrivateKey(
                new BigInteger(p),
                new BigInteger(q),
                new BigInteger(g),
                new BigInteger(pub_key),
                new BigInteger(priv_key));
        }

        public static void Encode(DerWriter writer, DsaPrivateKey keys)
        {
            // The inner items go to a separate writer first, because the outer SEQUENCE length can
            // only be written once the whole content size is known.
            DerWriter writer_BER = new DerWriter();

            writer_BER.WriteByte(0x02);
            // A one-byte zero array fills the version INTEGER slot that Decode skips.
            byte[] len = new byte[1];
            writer_BER.WriteLengthPrefixed(len);

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetPrime().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetSubprime().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetGenerator().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.PublicValue.getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetPrivateValue().getBytes(true));

            byte[] data = writer_BER.ToArray();

            // The finished content is wrapped as tag 48 plus its length-prefixed bytes, matching
            // the first two reads in Decode.
            writer.WriteByte(48);
            writer.WriteLengthPrefixed(data);
        }
    }
}
