using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ssh.Tallelio.PKI
{
	/// <summary>
	/// Reads public keys from SSH public key blobs
	/// </summary>
	public class PublicKeyFactory
	{
		/// <summary>
		/// Reads the key in blob. signatureAlgorithm, when given, names the signature algorithm
		/// the key is used with (e.g. rsa-sha2-256 for an ssh-rsa key).
		/// </summary>
		public PublicKey GeneratePublicKey(byte[] blob, string signatureAlgorithm)
		{
			SSH2DataReader r = new SSH2DataReader(blob);
			string name = Encoding.ASCII.GetString(r.ReadString());
			PublicKeyAlgorithm alg = SSH2Util.PublicKeyAlgorithmType(name);
			PublicKey key;
			switch (alg)
			{
				case PublicKeyAlgorithm.RSA:
				{
					BigInteger e = r.ReadMPInt();
					BigInteger n = r.ReadMPInt();
					key = new RSAPublicKey(e, n);
					break;
				}
				case PublicKeyAlgorithm.DSA:
				{
					BigInteger p = r.ReadMPInt();
					BigInteger q = r.ReadMPInt();
					BigInteger g = r.ReadMPInt();
					BigInteger y = r.ReadMPInt();
					key = new DsaPublicKey(p, g, q, y);
					break;
				}
				case PublicKeyAlgorithm.ECDSAsha2Nistp256:
				case PublicKeyAlgorithm.ECDSAsha2Nistp384:
				case PublicKeyAlgorithm.ECDSAsha2Nistp521:
					r.ReadString(); // curve identifier
					key = new ECDSAPublicKey(alg, r.ReadString());
					break;
				case PublicKeyAlgorithm.Ed25519:
					key = new Ed25519PublicKey(r.ReadString());
					break;
				default:
					throw new SSHException("Unsupported public key algorithm " + name);
			}
			if (signatureAlgorithm != null)
				key.Algorithm = SSH2Util.PublicKeyAlgorithmType(signatureAlgorithm);
			return key;
		}
	}
}
