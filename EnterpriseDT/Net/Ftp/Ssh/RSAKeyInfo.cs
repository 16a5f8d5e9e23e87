using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// This class represents an RSA Key
	/// </summary>
	internal class RSAKeyInfo
	{
		private BigInteger modulus;
		private BigInteger publicExponent;
		private BigInteger privateExponent;
		private BigInteger primeP;
		private BigInteger primeQ;
		private BigInteger primeExponentP;
		private BigInteger primeExponentQ;
		private BigInteger crtCoefficient;

		/// <summary>
		/// Construct an object from the specified parameters
		/// </summary>
		/// <param name="modulus">modulus n</param>
		/// <param name="publicExponent">public exponent e</param>
		/// <param name="privateExponent">private exponent d</param>
		/// <param name="primeP">prime p</param>
		/// <param name="primeQ">prime q</param>
		/// <param name="primeExponentP">prime exponent p for a faster CRT-calculation</param>
		/// <param name="primeExponentQ">prime exponent q for a faster CRT-calculation</param>
		/// <param name="crtCoefficient">crt coefficient or a faster CRT-calculation</param>
		public RSAKeyInfo (
			BigInteger	modulus,
			BigInteger	publicExponent,
			BigInteger	privateExponent,
			BigInteger	primeP,
			BigInteger	primeQ,
			BigInteger	primeExponentP,
			BigInteger	primeExponentQ,
			BigInteger	crtCoefficient )
		{
			this.modulus = modulus;
			this.publicExponent = publicExponent;
			this.privateExponent = privateExponent;
			this.primeP = primeP;
			this.primeQ = primeQ;
			this.primeExponentP = primeExponentP;
			this.primeExponentQ = primeExponentQ;
			this.crtCoefficient = crtCoefficient;
		}
		/// <summary>
		/// exponent for a faster CRT-calculation 2
		/// </summary>
		public BigInteger CrtCoefficient
		{
			get
			{
				return crtCoefficient;
			}
		}
		/// <summary>
		/// modulus n
		/// </summary>
		public BigInteger Modulus
		{
			get
			{
				return modulus;
			}
		}

		/// <summary>
		/// exponent for a faster CRT-calculation 3
		/// </summary>
		public BigInteger PrimeExponentP
		{
			get
			{
				return primeExponentP;
			}
		}

		/// <summary>
		/// exponent for a faster CRT-calculation 4
		/// </summary>
		public BigInteger PrimeExponentQ
		{
			get
			{
				return primeExponentQ;
			}
		}

		/// <summary>
		/// prime p
		/// </summary>
		public BigInteger PrimeP
		{
			get
			{
				return primeP;
			}
		}

		/// <summary>
		/// prime q
		/// </summary>
		public BigInteger PrimeQ
		{
			get
			{
				return primeQ;
			}
		}

		/// <summary>
		/// private exponent d
		/// </summary>
		public BigInteger PrivateExponent
		{
			get
			{
				return privateExponent;
			}
		}

		/// <summary>
		/// public exponent e
		/// </summary>
		public BigInteger PublicExponent
		{
			get
			{
				return publicExponent;
			}
		}

		/// <summary>
		/// Generate an instance from the spcified PEM byte sequence
		/// </summary>
		public static RSAKeyInfo GetRSAKeyInfo(SimpleASNReader asn)
		{
			asn.AssertByte ( 0x30 );
			int len = asn.Length();
			// The first integer is the version and is skipped.
			asn.AssertByte ( 0x02 );
			byte[] data1 = asn.GetData();
			asn.AssertByte ( 0x02 );
			byte[] data2 = asn.GetData();
			asn.AssertByte ( 0x02 );
			byte[] data3 = asn.GetData();
			asn.AssertByte ( 0x02 );
			byte[] data4 = asn.GetData();
			asn.AssertByte ( 0x02 );
			byte[] data5 = asn.GetData();
			asn.AssertByte ( 0x02 );
			byte[] data6 = asn.GetData();
			asn.AssertByte ( 0x02 );
			byte[] data7 = asn.GetData();
			asn.AssertByte ( 0x02 );
			byte[] data8 = asn.GetData();
			asn.AssertByte ( 0x02 );
			byte[] data9 = asn.GetData();
			return new RSAKeyInfo(new BigInteger (data2), new BigInteger (data3), new BigInteger (data4), new BigInteger (data5), new BigInteger (data6), new BigInteger (data7), new BigInteger (data8), new BigInteger( data9 ));
		}

		/// <summary>
		/// write this key in PEM format 
		/// </summary>
		public static void WriteRSAKeyInfo(SimpleASNWriter asn, RSAKeyInfo keyInfo)
		{
			SimpleASNWriter sequence = new SimpleASNWriter();

            sequence.WriteByte((byte)0x02);
			// A single zero byte encodes version 0.
			byte[] version = new byte[1];
			sequence.WriteData(version);
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.Modulus.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.PublicExponent.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.PrivateExponent.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.PrimeP.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.PrimeQ.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.PrimeExponentP.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.PrimeExponentQ.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.CrtCoefficient.getBytes(true));

			byte[] seqData = sequence.ToByteArray();
			
			asn.WriteByte((byte)0x30);
			asn.WriteData(seqData);
		}

	}
}
