using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.Sec;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// This class represents an ECDSA Key
	/// </summary>
	internal class ECDSAKeyInfo
	{
        BigInteger _d;
        X9ECParameters _x9EC;
        DerObjectIdentifier _namedCurveOID;
        ECPoint _QSPoint;
        
        /// <summary>
        /// Construct an object from the specified parameters
        /// </summary>
        /// <param name="x9EC">curve parameters</param>
        /// <param name="namedCurveOID">OID of the named curve</param>
        /// <param name="QSPoint">public point</param>
        /// <param name="d">private key</param>
		public ECDSAKeyInfo (X9ECParameters x9EC, DerObjectIdentifier namedCurveOID, ECPoint QSPoint, BigInteger d)
		{
            this._x9EC = x9EC;
            this._namedCurveOID = namedCurveOID;
            this._QSPoint = QSPoint;
            this._d = d;
		}
		
		/// <summary>
		/// Private key
		/// </summary>
		public BigInteger D
		{
			get
			{
				return _d;
			}
		}
		
		/// <summary>
		/// Public point
		/// </summary>
        public ECPoint QSPoint
		{
			get
			{
				return _QSPoint;
			}
		}
		
        /// <summary>
        /// OID of the named curve
        /// </summary>
        public DerObjectIdentifier NamedCurveOID
        {
            get
            {
                return _namedCurveOID;
            }
        }
        
        /// <summary>
        /// Curve parameters
        /// </summary>
        public X9ECParameters X9EC
        {
            get
            {
                return _x9EC;
            }
        }

		/// <summary>
		/// Generate an instance from the spcified PEM byte sequence
		/// </summary>
		public static ECDSAKeyInfo GetECDSAKeyInfo(SimpleASNReader asn)
		{
            Asn1Sequence pkseq = Asn1Sequence.GetInstance(asn.GetBytes());
            // Accepts only a named curve; explicit curve parameters would fail this cast.
            ECPrivateKeyStructure pk = ECPrivateKeyStructure.GetInstance((Asn1Sequence)pkseq);
		    BigInteger d = pk.GetKey();
            DerObjectIdentifier namedCurveOID = (DerObjectIdentifier)pk.GetParameters();
            // Only NIST named curves are looked up; an OID outside that table gives null and the
            // next lines fail.
            X9ECParameters x9EC = NistNamedCurves.GetByOid(namedCurveOID);
            DerBitString derQSPoint = pk.GetPublicKey();
            // The public point is decoded on the curve, so a point not on it is rejected here.
            ECPoint QSPoint = x9EC.Curve.DecodePoint(derQSPoint.GetBytes());

            return new ECDSAKeyInfo(x9EC, namedCurveOID, QSPoint, d);
		}

		/// <summary>
		/// write this key in PEM format 
		/// </summary>
		public static void WriteECDSAKeyInfo(SimpleASNWriter asn, ECDSAKeyInfo keyInfo)
		{
			// the following should be 8 bit aligned
            DerBitString derQSPoint = 
                new DerBitString(keyInfo.QSPoint.GetEncoded());

            // The private key field length is set from the bit length of the curve order.
            ECPrivateKeyStructure pk = new ECPrivateKeyStructure(
                keyInfo.X9EC.N.BitLength, keyInfo.D, derQSPoint, keyInfo.NamedCurveOID);

            Asn1Sequence pkseq = Asn1Sequence.GetInstance(pk.ToAsn1Object());

            asn.WriteRawData(pkseq.GetEncoded());
		}
	}
}
