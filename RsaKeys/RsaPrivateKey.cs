/*
 * Holds the eight numbers of an RSA private key and converts them to and from a DER SEQUENCE of
 * INTEGERs. The layout is version, modulus, public exponent, private exponent, prime1, prime2,
 * exponent1, exponent2 and coefficient. The version is skipped on read and written back as a zero
 * byte. Every other value passes through the constructor and the accessors in that same order.
 */
using EnterpriseDT.Util;

namespace RsaKeys
{
    class RsaPrivateKey
    {
        #region Members

        /// <summary>
        /// The field names follow position, not meaning: p holds the modulus, q the public
        /// exponent, g the private exponent, y prime1, x prime2, pre_pub exponent1, l2 exponent2
        /// and y2 the coefficient.
        /// </summary>
        private BigInteger p = null;
        private BigInteger q = null;
        private BigInteger g = null;
        private BigInteger y = null;
        private BigInteger x = null;
        private BigInteger pre_pub = null;
        private BigInteger l2 = null;
        private BigInteger y2 = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Arguments are stored in the order they arrive, so callers must pass modulus, public
        /// exponent, private exponent, prime1, prime2, exponent1, exponent2, coefficient. Swapping
        /// two of them silently swaps what the matching accessors return.
        /// </summary>
        public RsaPrivateKey
           (BigInteger p, BigInteger q, BigInteger g, BigInteger y, BigInteger x,
           BigInteger pre_pub, BigInteger l2, BigInteger y2)
        {
            this.p = p;
            this.q = q;
            this.g = g;
            this.y = y;
            this.x = x;
            this.pre_pub = pre_pub;
            this.l2 = l2;
            this.y2 = y2;
        }

        #endregion

        /// <summary>
        /// Returns y2, the coefficient, which Decode reads last and Encode writes last.
        /// </summary>
        public BigInteger GetCoefficient()
        {
            return y2;
        }

        #region Accessors

        public BigInteger GetModulus()
        {
            return p;
        }

        public BigInteger GetExponent1()
        {
            return pre_pub;
        }

        public BigInteger GetExponent2()
        {
            return l2;
        }

        public BigInteger GetPrime1()
        {
            return y;
        }

        public BigInteger GetPrime2()
        {
            return x;
        }

        public BigInteger GetPrivateExponent()
        {
            return g;
        }

        public BigInteger GetPublicExponent()
        {
            return q;
        }

        #endregion
        public static RsaPrivateKey Decode(DerReader reader)
        {
            // 48 is the SEQUENCE tag and each 2 is the INTEGER tag; every value is then read as
            // its length-prefixed content bytes.
            reader.ExpectByte(48);               // BER Structure
            // The sequence length and the version are consumed only to advance the reader; neither
            // is stored.
            int len = reader.ReadLength();       // BER Length
            reader.ExpectByte(2);                // BER Integer
            byte[] version = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] modulus = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] public_exp = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] private_exp = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] prime1 = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] prime2 = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] exponent1 = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] exponent2 = reader.ReadLengthPrefixed(); // BER Integer Data
            reader.ExpectByte(2);                // BER Integer
            byte[] coefficient = reader.ReadLengthPrefixed(); // BER Integer Data

            // The arguments are positional, and each accessor returns the field it reads.
            return new RsaPrivateKey(new BigInteger(modulus), new BigInteger(public_exp), new BigInteger(private_exp), new BigInteger(prime1),
                new BigInteger(prime2), new BigInteger(exponent1), new BigInteger(exponent2), new BigInteger(coefficient));
        }
        /// <summary>
        /// Writes the nine INTEGERs in the same order Decode reads them, so a decoded key encodes
        /// back in the same layout.
        /// </summary>
        public static void Encode(DerWriter writer, RsaPrivateKey keys)
        {
            // Content is built in a separate writer so its total size is known before the outer
            // length is written.
            DerWriter writer_BER = new DerWriter();

            writer_BER.WriteByte(0x02);
            // A one-byte zero array takes the version slot that Decode skips.
            byte[] len = new byte[1];
            writer_BER.WriteLengthPrefixed(len);

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetModulus().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetPublicExponent().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetPrivateExponent().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetPrime1().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetPrime2().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetExponent1().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetExponent2().getBytes(true));

            writer_BER.WriteByte(0x02);
            writer_BER.WriteLengthPrefixed(keys.GetCoefficient().getBytes(true));
        
            byte[] data = writer_BER.ToArray();

            // The content is wrapped as tag 48 followed by its length-prefixed bytes, the two
            // items Decode reads first.
            writer.WriteByte(48);
            writer.WriteLengthPrefixed(data);
        }
    }
}
