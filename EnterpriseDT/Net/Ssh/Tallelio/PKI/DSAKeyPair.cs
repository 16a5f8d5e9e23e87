/*
 * Holds a DSA key pair: the public values p, g, q and y wrapped in a DsaPublicKey, plus the
 * private exponent x. Sign combines x with a fresh random k from GenerateK on every call. Verify
 * is delegated to the public key. Generate takes its parameters, including the private value, from
 * the platform DSA implementation.
 */
using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using System.Security.Cryptography;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ssh.Tallelio.PKI
{
	public class DSAKeyPair : KeyPair, ISigner, IVerifier {
		#region CONSTANTS
		/// <summary>
		/// This is the standard bit length for DSA keys.
		/// </summary>
		public const int STANDARD_BIT_LENGTH = 1024;
		#endregion
		#region INSTANCE VARIABLES

		private DsaPublicKey _publicKey;
		private BigInteger _x;
		private System.Security.Cryptography.RandomNumberGenerator
			_rng = new
			System.Security.Cryptography.
			RNGCryptoServiceProvider();

		#endregion
		#region CONSTRUCTORS
		internal DSAKeyPair(BigInteger p, BigInteger g,
			BigInteger q, BigInteger y, BigInteger x) 
		{
			_publicKey = new DsaPublicKey(p, g, q, y);
			_x = x;
		}
		internal DSAKeyPair(DsaPublicKey key, BigInteger x) 
		{
			_publicKey = key;
			_x = x;
		}
		internal DSAKeyPair(DSAParameters dsa) 
		{
			_publicKey = new DsaPublicKey(new BigInteger(dsa.P),
				new BigInteger(dsa.G),
				new BigInteger(dsa.Q),
				new BigInteger(dsa.Y));
			_x = new BigInteger(dsa.X);
		}
		#endregion

		#region INSTANCE PROPERTIES

		public override PublicKeyAlgorithm KeyAlgorithm
		{
			get
			{
				return PublicKeyAlgorithm.DSA;
			}
			// Accepts only DSA and throws SSHException for any other value. Setting DSA changes
			// nothing, because the getter always returns DSA.
			set
			{
				if(value != PublicKeyAlgorithm.DSA)
					throw new SSHException("KeyAlgorithm must be set to DSA");
			}
		}
		
		public override PublicKeyAlgorithm KeyFormat 
		{
			get
			{
				return PublicKeyAlgorithm.DSA;
			}
		}
		
		public override PublicKey PublicKey
		{
			get
			{
				return _publicKey;
			}
		}

		internal BigInteger X { get { return _x; } }

		#endregion

		#region INSTANCE METHODS

		public byte[] Sign(byte[] data) 
		{
			BigInteger k = GenerateK(_publicKey.Q);
			// Computes r = (g^k mod p) mod q. The next statement computes s = k^-1 (H + x r) mod
			// q, where H is the data bytes read as an integer.
			BigInteger r = (_publicKey.G.modPow(k, _publicKey.P)) % _publicKey.Q;
			BigInteger s = ((k.modInverse(_publicKey.Q) * 
				(new BigInteger(data) + _x*r))) % _publicKey.Q;
			// The signature is twice the data length, with r right-aligned in the first half and s
			// in the second. For example, 20 data bytes give a 40-byte array with r ending at
			// index 19 and s at index 39.
			byte[] sig = new byte[data.Length * 2];
			byte[] rB = r.getBytes();
			byte[] sB = s.getBytes();
			Array.Copy(rB, 0, sig, data.Length - rB.Length, rB.Length);
			Array.Copy(sB, 0, sig, data.Length*2 - sB.Length, sB.Length);
			return sig;
		}
		private BigInteger GenerateK(BigInteger q) {
			byte[] randomBytes = new byte[q.getBytes().Length];
			_rng.GetBytes(randomBytes);
			BigInteger random = new BigInteger(randomBytes);
			// Redraws until 1 <= k < q, which is the range Sign needs for k and for its inverse
			// mod q.
			while(random < 1 || random >= q) {
				_rng.GetBytes(randomBytes);
				random = new BigInteger(randomBytes);
			}
			return random;
		}

		public void Verify(byte[] data, byte[] expecteddata) 
		{
			_publicKey.Verify(data, expecteddata);
		}

		#endregion
		#region STATIC METHODS

		internal static DSAKeyPair Generate() 
		{
			using (System.Security.Cryptography.DSA d = System.Security.Cryptography.DSA.Create()) 
			{
				DSAParameters p = d.ExportParameters(true);
				return new DSAKeyPair(p);
			}
		}
		#endregion
	}
}
