/*
 * Holds the five DSA key values and converts them to and from a DER sequence of integers through
 * SimpleASNReader and SimpleASNWriter. GetDSAKeyInfo reads a 0x30 sequence of six 0x02 integers in
 * the order version, p, q, g, y, x. WriteDSAKeyInfo writes the same order with a zero version, so
 * its output can be read back by GetDSAKeyInfo.
 */
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	internal class DSAKeyInfo
	{
		private BigInteger p;
		private BigInteger q;
		private BigInteger g;
		private BigInteger x;
		private BigInteger y;

		public DSAKeyInfo(BigInteger p, BigInteger q, BigInteger g, BigInteger x, BigInteger y)
		{
			this.p=p;
			this.q=q;
			this.g=g;
			this.x=x;
			this.y=y;
		}
		public BigInteger G
		{
			get
			{
				return g;
			}
		}
		public BigInteger P
		{
			get
			{
				return p;
			}
		}
		public BigInteger Q
		{
			get
			{
				return q;
			}
		}
		public BigInteger X
		{
			get
			{
				return x;
			}
		}
		public BigInteger Y
		{
			get
			{
				return y;
			}
		}

		public static DSAKeyInfo GetDSAKeyInfo(SimpleASNReader asn)
		{
			asn.AssertByte ( 0x30 );
			int len = asn.Length();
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
			// The constructor takes x before y while the sequence holds y before x, so data6 goes
			// in as x and data5 as y; data1, the version, is dropped.
			return new DSAKeyInfo(new BigInteger (data2), new BigInteger (data3), new BigInteger(data4), new BigInteger(data6), new BigInteger(data5));
		}

		public static void WriteDSAKeyInfo(SimpleASNWriter asn, DSAKeyInfo keyInfo)
		{
			// The integers are gathered in a separate writer first so the outer 0x30 tag can be
			// followed by the whole body as one WriteData block, matching the Length read after
			// the tag in GetDSAKeyInfo.
			SimpleASNWriter sequence = new SimpleASNWriter();
            sequence.WriteByte((byte)0x02);
			// A one-byte zero array encodes version 0, which GetDSAKeyInfo reads and discards.
			byte[] version = new byte[1];
			sequence.WriteData(version);
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.P.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.Q.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.G.getBytes(true));
			sequence.WriteByte((byte)0x02);
			// Y is written before X, the order GetDSAKeyInfo expects.
			sequence.WriteData(keyInfo.Y.getBytes(true));
			sequence.WriteByte((byte)0x02);
			sequence.WriteData(keyInfo.X.getBytes(true));
			

			byte[] seqData = sequence.ToByteArray();
			
			asn.WriteByte((byte)0x30);
			asn.WriteData(seqData);
		}

	}
}
