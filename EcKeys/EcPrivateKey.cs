/*
 * Holds an elliptic-curve private key with its curve parameters, curve OID and public point, and
 * converts it to and from the SEC 1 ECPrivateKey ASN.1 structure through BouncyCastle. Decode
 * takes every remaining byte of the reader as one sequence. Encode writes the matching DER bytes
 * with no extra wrapping around them.
 */
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;

namespace EcKeys
{
    class EcPrivateKey
    {
        #region Members

        private BigInteger key_val = null;
        private X9ECParameters ecParameters = null;
        private DerObjectIdentifier eccCurveOid = null;
        private ECPoint q = null;

        #endregion

        #region Constructors

        public EcPrivateKey(X9ECParameters ecParameters, DerObjectIdentifier eccCurveOid, ECPoint q, BigInteger key_val)
        {
            this.ecParameters = ecParameters;
            this.eccCurveOid = eccCurveOid;
            this.q = q;
            this.key_val = key_val;
        }

        #endregion

        #region Accessors

        public BigInteger GetPrivateKey()
        {
            return key_val;
        }

        public ECPoint GetPublicPoint()
        {
            return q;
        }

        public DerObjectIdentifier GetCurveOid()
        {
            return eccCurveOid;
        }
        
        public X9ECParameters GetCurveParameters()
        {
            return ecParameters;
        }

        #endregion

        public static EcPrivateKey Decode(DerReader reader)
        {
            Asn1Sequence inc = Asn1Sequence.GetInstance(reader.ReadRemaining());
            ECPrivateKeyStructure ec_keys = ECPrivateKeyStructure.GetInstance(inc);

            BigInteger prv = ec_keys.GetKey();
            // The cast requires the parameters field to hold a named-curve OID; any other
            // parameter form fails here.
            DerObjectIdentifier eccCurveOid = (DerObjectIdentifier)ec_keys.GetParameters();

            // Only curves in the NIST named-curve table are found. The public key field must be
            // present, because its bytes are decoded as a point on that curve.
            X9ECParameters parameters = NistNamedCurves.GetByOid(eccCurveOid);
            DerBitString pbk_cmp = ec_keys.GetPublicKey();
            ECPoint q = parameters.Curve.DecodePoint(pbk_cmp.GetBytes());

            return new EcPrivateKey(parameters, eccCurveOid, q, prv);
        }

        public static void Encode(DerWriter writer, EcPrivateKey keys)
        {
            DerBitString pbkey = new DerBitString(keys.GetPublicPoint().GetEncoded());
            // The order's bit length fixes the width of the private-key octet string; for example,
            // P-256 has a 256-bit order, giving 32 bytes.
            ECPrivateKeyStructure ec_keys = new ECPrivateKeyStructure(keys.GetCurveParameters().N.BitLength, keys.GetPrivateKey(), pbkey, (Asn1Encodable)keys.GetCurveOid());
            Asn1Sequence outc = Asn1Sequence.GetInstance(ec_keys.ToAsn1Object());

            writer.WriteBytes(outc.GetEncoded());
        }
    }
}
