using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using BCBigInteger = Org.BouncyCastle.Math.BigInteger;

namespace EnterpriseDT.Net.Ssh.Tallelio.PKI
{
	/// <summary>
	/// ecdsa-sha2-nistp256/384/521 public key. SSH's signature is mpint r, mpint s.
	/// </summary>
	public class ECDSAPublicKey : PublicKey
	{
		private ECPublicKeyParameters _params;
		private PublicKeyAlgorithm _algorithm;

		internal ECDSAPublicKey(ECPublicKeyParameters parameters, PublicKeyAlgorithm algorithm)
		{
			_params = parameters;
			_algorithm = algorithm;
		}

		/// <summary>
		/// Reads the curve point Q for the algorithm's curve
		/// </summary>
		internal ECDSAPublicKey(PublicKeyAlgorithm algorithm, byte[] point)
		{
			_algorithm = algorithm;
			// The curve is looked up by the OID mapped from the algorithm.
			X9ECParameters x9 = Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByOid(SSH2Util.GetOIDFromAlgorithm(algorithm));
			ECDomainParameters domain = new ECNamedDomainParameters(SSH2Util.GetOIDFromAlgorithm(algorithm), x9);
			// DecodePoint takes the point in SEC1 encoding.
			_params = new ECPublicKeyParameters(x9.Curve.DecodePoint(point), domain);
		}

		internal ECPublicKeyParameters PublicKeyParameters { get { return _params; } }

		public override PublicKeyAlgorithm Algorithm
		{
			get { return _algorithm; }
			// The setter is ignored, so the algorithm stays as constructed.
			set { }
		}

		public override byte[] GetBlob()
		{
			using (SSH2DataWriter w = new SSH2DataWriter())
			{
				w.Write(SSH2Util.PublicKeyAlgorithmName(_algorithm));
				w.Write(SSH2Util.GetIdentifierFromAlgorithm(_algorithm));
				// Q is sent uncompressed, after the algorithm name and the curve identifier.
				w.WriteAsString(_params.Q.GetEncoded(false));
				return w.ToByteArray();
			}
		}

		public override void Verify(byte[] data, byte[] expecteddata)
		{
			SSH2DataReader r = new SSH2DataReader(expecteddata);
			// r and s are mpint strings. Reading them with sign 1 makes a leading zero byte
			// harmless.
			BCBigInteger sr = new BCBigInteger(1, r.ReadString());
			BCBigInteger ss = new BCBigInteger(1, r.ReadString());
			ECDsaSigner signer = new ECDsaSigner();
			signer.Init(false, _params);
			if (!signer.VerifySignature(Hash(_algorithm, data), sr, ss))
				throw new SSHException("ECDSA signature does not match");
		}

		/// <summary>
		/// SHA-256, -384 or -512 of data, by curve size
		/// </summary>
		internal static byte[] Hash(PublicKeyAlgorithm algorithm, byte[] data)
		{
			IDigest digest;
			// nistp256 uses SHA-256 and nistp384 uses SHA-384. Every other algorithm falls through
			// to SHA-512.
			if (algorithm == PublicKeyAlgorithm.ECDSAsha2Nistp256)
				digest = new Sha256Digest();
			else if (algorithm == PublicKeyAlgorithm.ECDSAsha2Nistp384)
				digest = new Sha384Digest();
			else
				digest = new Sha512Digest();
			return SSH2Util.CalcHash(digest, data);
		}
	}

	/// <summary>
	/// ECDSA key pair
	/// </summary>
	public class ECDSAKeyPair : KeyPair, EnterpriseDT.Net.Ssh.Tallelio.PKI.ISigner, IVerifier
	{
		private ECDSAPublicKey _publicKey;
		private BCBigInteger _d;

		internal ECDSAKeyPair(ECPublicKeyParameters publicKey, PublicKeyAlgorithm algorithm, BCBigInteger d)
		{
			_publicKey = new ECDSAPublicKey(publicKey, algorithm);
			_d = d;
		}

		public override PublicKeyAlgorithm KeyAlgorithm
		{
			get { return _publicKey.Algorithm; }
			set { }
		}

		public override PublicKeyAlgorithm KeyFormat
		{
			get { return _publicKey.Algorithm; }
		}

		public override PublicKey PublicKey
		{
			get { return _publicKey; }
		}

		public byte[] Sign(byte[] data)
		{
			// k is derived by HMAC from the key and hash, not from a random source. The same data
			// always gives the same signature.
			ECDsaSigner signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
			signer.Init(true, new ECPrivateKeyParameters(_d, _publicKey.PublicKeyParameters.Parameters));
			BCBigInteger[] rs = signer.GenerateSignature(ECDSAPublicKey.Hash(KeyAlgorithm, data));
			using (SSH2DataWriter w = new SSH2DataWriter())
			{
				// r and s are written as mpints, r first.
				w.Write(new EnterpriseDT.Util.BigInteger(rs[0].ToByteArrayUnsigned()));
				w.Write(new EnterpriseDT.Util.BigInteger(rs[1].ToByteArrayUnsigned()));
				return w.ToByteArray();
			}
		}

		public void Verify(byte[] data, byte[] expecteddata)
		{
			_publicKey.Verify(data, expecteddata);
		}
	}
}
