using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// OpenSSH's PEM private key files: "BEGIN RSA PRIVATE KEY", "BEGIN DSA PRIVATE KEY" and
	/// "BEGIN EC PRIVATE KEY", optionally encrypted with a passphrase (DEK-Info header)
	/// </summary>
	internal class OpenSSHPrivateKeyFormat : IPrivateKeyFormat
	{
		private static readonly Logger log = Logger.GetLogger("OpenSSHPrivateKeyFormat");

		public static bool IsFormatted(byte[] formattedKey)
		{
			string src = Encoding.ASCII.GetString(formattedKey);
			return src.IndexOf(PEM.PEM_BEGIN + PEM.RSA_PRIVATE_KEY) >= 0 ||
				src.IndexOf(PEM.PEM_BEGIN + PEM.DSA_PRIVATE_KEY) >= 0 ||
				src.IndexOf(PEM.PEM_BEGIN + PEM.EC_PRIVATE_KEY) >= 0;
		}

		public KeyPair GetKeyPair(byte[] formattedKey, string passphrase)
		{
			log.Debug("Unpacking OpenSSH PEM private key");
			PEMReader pem = new PEMReader(formattedKey, passphrase == null ? "" : passphrase);
			SimpleASNReader asn = new SimpleASNReader(pem.DecryptedPayload);
			try
			{
				if (pem.Type == PEM.RSA_PRIVATE_KEY)
				{
					RSAKeyInfo info = RSAKeyInfo.GetRSAKeyInfo(asn);
					return new RSAKeyPair(info.PublicExponent, info.PrivateExponent, info.Modulus, info.CrtCoefficient, info.PrimeQ, info.PrimeP);
				}
				if (pem.Type == PEM.DSA_PRIVATE_KEY)
				{
					DSAKeyInfo info = DSAKeyInfo.GetDSAKeyInfo(asn);
					return new DSAKeyPair(info.P, info.G, info.Q, info.Y, info.X);
				}
				if (pem.Type == PEM.EC_PRIVATE_KEY)
				{
					ECDSAKeyInfo info = ECDSAKeyInfo.GetECDSAKeyInfo(asn);
					PublicKeyAlgorithm alg = SSH2Util.GetAlgorithmFromOID(info.NamedCurveOID);
					ECDSAPublicKey key = new ECDSAPublicKey(alg, info.QSPoint.GetEncoded());
					return new ECDSAKeyPair(key.PublicKeyParameters, alg, info.D);
				}
			}
			catch (SFTPException)
			{
				throw;
			}
			catch (Exception e)
			{
				// an encrypted key decrypted with the wrong passphrase is no valid DER
				throw new SFTPException("Invalid private key (wrong passphrase?): " + e.Message);
			}
			throw new SFTPException("Unsupported PEM key type: " + pem.Type);
		}
	}

	/// <summary>
	/// OpenSSH's own private key files ("BEGIN OPENSSH PRIVATE KEY", openssh-key-v1), unencrypted
	/// </summary>
	internal class OpenSSHNewPrivateKeyFormat : IPrivateKeyFormat
	{
		private static readonly Logger log = Logger.GetLogger("OpenSSHNewPrivateKeyFormat");

		private const string MAGIC = "openssh-key-v1\0";

		public static bool IsFormatted(byte[] formattedKey)
		{
			return Encoding.ASCII.GetString(formattedKey).IndexOf(PEM.PEM_BEGIN + PEM.OPENSSH_PRIVATE_KEY) >= 0;
		}

		public KeyPair GetKeyPair(byte[] formattedKey, string passphrase)
		{
			log.Debug("Unpacking OpenSSH private key");
			PEMReader pem = new PEMReader(formattedKey);
			SSH2DataReader r = new SSH2DataReader(pem.Payload);
			if (Encoding.ASCII.GetString(r.Read(MAGIC.Length)) != MAGIC)
				throw new SFTPException("Invalid OpenSSH private key");
			string cipher = Encoding.ASCII.GetString(r.ReadString());
			r.ReadString(); // kdf name
			r.ReadString(); // kdf options
			if (cipher != "none")
				throw new SFTPException("Passphrase-protected OpenSSH private keys (" + cipher + ") are not supported");
			if (r.ReadInt32() < 1)
				throw new SFTPException("No key in OpenSSH private key file");
			r.ReadString(); // public key blob
			SSH2DataReader p = new SSH2DataReader(r.ReadString());
			if (p.ReadInt32() != p.ReadInt32())
				throw new SFTPException("Invalid OpenSSH private key (check values differ)");
			string algName = Encoding.ASCII.GetString(p.ReadString());
			PublicKeyAlgorithm alg = SSH2Util.PublicKeyAlgorithmType(algName);
			switch (alg)
			{
				case PublicKeyAlgorithm.Ed25519:
				{
					byte[] pub = p.ReadString();
					byte[] priv = p.ReadString(); // seed, then the public key
					byte[] seed = new byte[32];
					Array.Copy(priv, 0, seed, 0, seed.Length);
					return new Ed25519KeyPair(seed, pub);
				}
				case PublicKeyAlgorithm.RSA:
				{
					BigInteger n = p.ReadMPInt();
					BigInteger e = p.ReadMPInt();
					BigInteger d = p.ReadMPInt();
					BigInteger iqmp = p.ReadMPInt();
					BigInteger pp = p.ReadMPInt();
					BigInteger q = p.ReadMPInt();
					return new RSAKeyPair(e, d, n, iqmp, pp, q);
				}
				case PublicKeyAlgorithm.DSA:
				{
					BigInteger pp = p.ReadMPInt();
					BigInteger q = p.ReadMPInt();
					BigInteger g = p.ReadMPInt();
					BigInteger y = p.ReadMPInt();
					BigInteger x = p.ReadMPInt();
					return new DSAKeyPair(pp, g, q, y, x);
				}
				case PublicKeyAlgorithm.ECDSAsha2Nistp256:
				case PublicKeyAlgorithm.ECDSAsha2Nistp384:
				case PublicKeyAlgorithm.ECDSAsha2Nistp521:
				{
					p.ReadString(); // curve name
					ECDSAPublicKey key = new ECDSAPublicKey(alg, p.ReadString());
					return new ECDSAKeyPair(key.PublicKeyParameters, alg, new Org.BouncyCastle.Math.BigInteger(1, p.ReadString()));
				}
				default:
					throw new SFTPException("Unsupported key type " + algName);
			}
		}
	}
}
