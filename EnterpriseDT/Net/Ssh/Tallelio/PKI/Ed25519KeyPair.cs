using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace EnterpriseDT.Net.Ssh.Tallelio.PKI
{
	/// <summary>
	/// ssh-ed25519 public key (32 bytes); the signature is the 64-byte Ed25519 signature
	/// </summary>
	public class Ed25519PublicKey : PublicKey
	{
		private byte[] _key;

		internal Ed25519PublicKey(byte[] key)
		{
			_key = key;
		}

		internal byte[] Key { get { return _key; } }

		public override PublicKeyAlgorithm Algorithm
		{
			get { return PublicKeyAlgorithm.Ed25519; }
			set { }
		}

		public override byte[] GetBlob()
		{
			using (SSH2DataWriter w = new SSH2DataWriter())
			{
				w.Write(SSH2Util.ED_25519_HOSTKEY_ALG_NAME);
				w.WriteAsString(_key);
				return w.ToByteArray();
			}
		}

		public override void Verify(byte[] data, byte[] expecteddata)
		{
			Ed25519Signer signer = new Ed25519Signer();
			// The key must be 32 bytes, read from offset 0.
			signer.Init(false, new Ed25519PublicKeyParameters(_key, 0));
			signer.BlockUpdate(data, 0, data.Length);
			if (!signer.VerifySignature(expecteddata))
				throw new SSHException("Ed25519 signature does not match");
		}
	}

	/// <summary>
	/// Ed25519 key pair from its 32-byte private seed
	/// </summary>
	public class Ed25519KeyPair : KeyPair, ISigner, IVerifier
	{
		private Ed25519PublicKey _publicKey;
		private Ed25519PrivateKeyParameters _private;

		internal Ed25519KeyPair(byte[] privateKey, byte[] publicKey)
		{
			_private = new Ed25519PrivateKeyParameters(privateKey, 0);
			// With no public key given, it is derived from the seed.
			_publicKey = new Ed25519PublicKey(publicKey != null ? publicKey : _private.GeneratePublicKey().GetEncoded());
		}

		public override PublicKeyAlgorithm KeyAlgorithm
		{
			get { return PublicKeyAlgorithm.Ed25519; }
			set { }
		}

		public override PublicKeyAlgorithm KeyFormat
		{
			get { return PublicKeyAlgorithm.Ed25519; }
		}

		public override PublicKey PublicKey
		{
			get { return _publicKey; }
		}

		public byte[] Sign(byte[] data)
		{
			Ed25519Signer signer = new Ed25519Signer();
			signer.Init(true, _private);
			signer.BlockUpdate(data, 0, data.Length);
			// The 64-byte signature is deterministic for the same key and data.
			return signer.GenerateSignature();
		}

		public void Verify(byte[] data, byte[] expecteddata)
		{
			_publicKey.Verify(data, expecteddata);
		}
	}
}
