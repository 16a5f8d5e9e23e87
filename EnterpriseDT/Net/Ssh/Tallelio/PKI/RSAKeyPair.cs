using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace EnterpriseDT.Net.Ssh.Tallelio.PKI
{
	/// <summary>
	/// RSA public key; signs and verifies with SHA-1 (ssh-rsa), SHA-256 or SHA-512 (rsa-sha2-*)
	/// as its Algorithm says
	/// </summary>
	public class RSAPublicKey : PublicKey
	{
		private BigInteger _e, _n;
		/// <summary>
		/// Signs and verifies with ssh-rsa (SHA-1) until Algorithm is set.
		/// </summary>
		private PublicKeyAlgorithm _algorithm = PublicKeyAlgorithm.RSA;

		internal RSAPublicKey(BigInteger e, BigInteger n)
		{
			_e = e;
			_n = n;
		}

		internal BigInteger Exponent { get { return _e; } }
		internal BigInteger Modulus { get { return _n; } }

		public override PublicKeyAlgorithm Algorithm
		{
			get { return _algorithm; }
			set { _algorithm = value; }
		}

		public override byte[] GetBlob()
		{
			using (SSH2DataWriter w = new SSH2DataWriter())
			{
				// The blob always carries the ssh-rsa name, then e and n, whatever the signature
				// algorithm.
				w.Write(SSH2Util.RSA_HOSTKEY_ALG_NAME);
				w.Write(_e);
				w.Write(_n);
				return w.ToByteArray();
			}
		}

		public override void Verify(byte[] data, byte[] expecteddata)
		{
			// The digest follows _algorithm, so both sides must agree on it.
			Org.BouncyCastle.Crypto.ISigner signer = SignerUtilities.GetSigner(SSH2Util.GetSignerFromAlgorithm(_algorithm));
			signer.Init(false, new RsaKeyParameters(false, ToBC(_n), ToBC(_e)));
			signer.BlockUpdate(data, 0, data.Length);
			if (!signer.VerifySignature(expecteddata))
				throw new SSHException("RSA signature does not match");
		}

		internal static Org.BouncyCastle.Math.BigInteger ToBC(BigInteger v)
		{
			return new Org.BouncyCastle.Math.BigInteger(1, v.getBytes());
		}
	}

	/// <summary>
	/// RSA key pair; u is the inverse of p modulo q
	/// </summary>
	public class RSAKeyPair : KeyPair, EnterpriseDT.Net.Ssh.Tallelio.PKI.ISigner, IVerifier
	{
		private RSAPublicKey _publicKey;
		private BigInteger _d, _u, _p, _q;

		internal RSAKeyPair(BigInteger e, BigInteger d, BigInteger n, BigInteger u, BigInteger p, BigInteger q)
		{
			_publicKey = new RSAPublicKey(e, n);
			_d = d;
			_u = u;
			_p = p;
			_q = q;
		}

		public override PublicKeyAlgorithm KeyAlgorithm
		{
			get { return _publicKey.Algorithm; }
			set
			{
				// Only ssh-rsa, rsa-sha2-256 and rsa-sha2-512 are accepted.
				if (value != PublicKeyAlgorithm.RSA && value != PublicKeyAlgorithm.RSA_SHA2_256 && value != PublicKeyAlgorithm.RSA_SHA2_512)
					throw new SSHException("KeyAlgorithm must be an RSA algorithm");
				_publicKey.Algorithm = value;
			}
		}

		public override PublicKeyAlgorithm KeyFormat
		{
			// The key format stays RSA while KeyAlgorithm picks the signature digest.
			get { return PublicKeyAlgorithm.RSA; }
		}

		public override PublicKey PublicKey
		{
			get { return _publicKey; }
		}

		public byte[] Sign(byte[] data)
		{
			Org.BouncyCastle.Crypto.ISigner signer = SignerUtilities.GetSigner(SSH2Util.GetSignerFromAlgorithm(KeyAlgorithm));
			// Signs with n and d only. p, q and u are not passed to the signer.
			signer.Init(true, new RsaKeyParameters(true, RSAPublicKey.ToBC(_publicKey.Modulus), RSAPublicKey.ToBC(_d)));
			signer.BlockUpdate(data, 0, data.Length);
			return signer.GenerateSignature();
		}

		public void Verify(byte[] data, byte[] expecteddata)
		{
			_publicKey.Verify(data, expecteddata);
		}
	}
}
