using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ssh.Tallelio.PKI
{
	/// <summary>
	/// ssh-dss public key. Verify takes the SHA-1 of the signed data and the 40-byte r,s
	/// signature, as DSAKeyPair.Sign makes it.
	/// </summary>
	public class DsaPublicKey : PublicKey
	{
		private BigInteger _p, _g, _q, _y;

		internal DsaPublicKey(BigInteger p, BigInteger g, BigInteger q, BigInteger y)
		{
			_p = p;
			_g = g;
			_q = q;
			_y = y;
		}

		internal BigInteger P { get { return _p; } }
		internal BigInteger G { get { return _g; } }
		internal BigInteger Q { get { return _q; } }
		internal BigInteger Y { get { return _y; } }

		public override PublicKeyAlgorithm Algorithm
		{
			get { return PublicKeyAlgorithm.DSA; }
			// The setter is ignored, so the algorithm is always DSA.
			set { }
		}

		public override byte[] GetBlob()
		{
			using (SSH2DataWriter w = new SSH2DataWriter())
			{
				// The blob order is p, q, g, y, which differs from the constructor's p, g, q, y.
				w.Write(SSH2Util.DSS_HOSTKEY_ALG_NAME);
				w.Write(_p);
				w.Write(_q);
				w.Write(_g);
				w.Write(_y);
				return w.ToByteArray();
			}
		}

		public override void Verify(byte[] data, byte[] expecteddata)
		{
			// r and s are 20 bytes each, big-endian and unsigned.
			if (expecteddata.Length != 40)
				throw new SSHException("DSA signature must be 40 bytes");
			byte[] rb = new byte[20], sb = new byte[20];
			Array.Copy(expecteddata, 0, rb, 0, 20);
			Array.Copy(expecteddata, 20, sb, 0, 20);
			Org.BouncyCastle.Crypto.Signers.DsaSigner signer = new Org.BouncyCastle.Crypto.Signers.DsaSigner();
			signer.Init(false, new Org.BouncyCastle.Crypto.Parameters.DsaPublicKeyParameters(ToBC(_y),
				new Org.BouncyCastle.Crypto.Parameters.DsaParameters(ToBC(_p), ToBC(_q), ToBC(_g))));
			// DsaSigner takes data as the digest, so data must already be the SHA-1 hash.
			if (!signer.VerifySignature(data, new Org.BouncyCastle.Math.BigInteger(1, rb), new Org.BouncyCastle.Math.BigInteger(1, sb)))
				throw new SSHException("DSA signature does not match");
		}

		private static Org.BouncyCastle.Math.BigInteger ToBC(BigInteger v)
		{
			// Sign 1 reads the bytes as a non-negative magnitude.
			return new Org.BouncyCastle.Math.BigInteger(1, v.getBytes());
		}
	}
}
