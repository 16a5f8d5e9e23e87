using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// SSH.com's private key files ("---- BEGIN SSH2 ENCRYPTED PRIVATE KEY ----"), RSA and DSA,
	/// plain or encrypted with 3des-cbc
	/// </summary>
	internal class SshComPrivateKeyFormat : IPrivateKeyFormat
	{
		private static readonly Logger log = Logger.GetLogger("SshComPrivateKeyFormat");

		private const string BEGIN_MARKER = "---- BEGIN SSH2 ENCRYPTED PRIVATE KEY ----";
		private const string END_MARKER = "---- END SSH2 ENCRYPTED PRIVATE KEY ----";
		private const uint MAGIC = 0x3f6ff9eb;

		public static bool IsFormatted(byte[] formattedKey)
		{
			return Encoding.ASCII.GetString(formattedKey).IndexOf(BEGIN_MARKER) >= 0;
		}

		public KeyPair GetKeyPair(byte[] formattedKey, string passphrase)
		{
			log.Debug("Unpacking SSH.com private key");
			SSH2DataReader r = new SSH2DataReader(ReadBody(formattedKey));
			if (r.ReadUInt32() != MAGIC)
				throw new SFTPException("Invalid SSH.com private key");
			// The total length is read past and not checked.
			r.ReadInt32(); // total length
			string keyType = Encoding.ASCII.GetString(r.ReadString());
			string cipher = Encoding.ASCII.GetString(r.ReadString());
			byte[] data = r.ReadString();
			// Only "3des-cbc" and "none" are accepted. An empty passphrase is refused only for an
			// encrypted key.
			if (cipher == "3des-cbc")
			{
				if (passphrase == null || passphrase.Length == 0)
					throw new SFTPException("A passphrase must be supplied");
				// The IV is eight zero bytes.
				Cipher c = CipherFactory.CreateCipher(CipherAlgorithm.TripleDES, PassphraseKey(passphrase), new byte[8]);
				byte[] plain = new byte[data.Length];
				c.Decrypt(data, 0, data.Length, plain, 0);
				data = plain;
			}
			else if (cipher != "none")
				throw new SFTPException("Unsupported SSH.com key cipher " + cipher);
			SSH2DataReader k = new SSH2DataReader(data);
			// The first int of the key data is its length. If that exceeds what remains,
			// decryption produced garbage (wrong passphrase) or the plain key is corrupt.
			if (k.ReadInt32() > data.Length - 4)
				throw new SFTPException(cipher == "none" ? "Invalid SSH.com private key" : "Wrong passphrase");
			// RSA fields are in the file's order e, d, n, u, p, q, which matches the RSAKeyPair
			// constructor.
			if (keyType.StartsWith("if-modn{sign{rsa"))
			{
				BigInteger e = k.ReadBigIntWithBits();
				BigInteger d = k.ReadBigIntWithBits();
				BigInteger n = k.ReadBigIntWithBits();
				BigInteger u = k.ReadBigIntWithBits();
				BigInteger p = k.ReadBigIntWithBits();
				BigInteger q = k.ReadBigIntWithBits();
				return new RSAKeyPair(e, d, n, u, p, q);
			}
			// DSA fields are in the file's order p, g, q, y, x, as the DSAKeyPair constructor
			// takes them.
			if (keyType.StartsWith("dl-modp{sign{dsa"))
			{
				k.ReadInt32(); // predefined parameters: none
				BigInteger p = k.ReadBigIntWithBits();
				BigInteger g = k.ReadBigIntWithBits();
				BigInteger q = k.ReadBigIntWithBits();
				BigInteger y = k.ReadBigIntWithBits();
				BigInteger x = k.ReadBigIntWithBits();
				return new DSAKeyPair(p, g, q, y, x);
			}
			throw new SFTPException("Unsupported SSH.com key type " + keyType);
		}

		/// <summary>
		/// MD5(passphrase), then MD5(passphrase, first hash): the first 24 bytes
		/// </summary>
		private static byte[] PassphraseKey(string passphrase)
		{
			byte[] pass = Encoding.ASCII.GetBytes(passphrase);
			using (MD5 md5 = MD5.Create())
			{
				byte[] h1 = md5.ComputeHash(pass);
				byte[] both = new byte[pass.Length + h1.Length];
				Array.Copy(pass, both, pass.Length);
				Array.Copy(h1, 0, both, pass.Length, h1.Length);
				byte[] h2 = md5.ComputeHash(both);
				// 24 bytes make a three-key 3DES key: all 16 bytes of the first hash, then the
				// first 8 of the second.
				byte[] key = new byte[24];
				Array.Copy(h1, key, 16);
				Array.Copy(h2, 0, key, 16, 8);
				return key;
			}
		}

		/// <summary>
		/// Base64 between the markers, header lines (with continuations) skipped
		/// </summary>
		private static byte[] ReadBody(byte[] formattedKey)
		{
			StringBuilder body = new StringBuilder();
			bool inKey = false, continued = false;
			using (StreamReader reader = new StreamReader(new MemoryStream(formattedKey), Encoding.ASCII))
			{
				string line;
				// Lines before BEGIN_MARKER are ignored. Lines are trimmed, so indented markers
				// still match.
				while ((line = reader.ReadLine()) != null)
				{
					line = line.Trim();
					if (line == BEGIN_MARKER)
						inKey = true;
					else if (line == END_MARKER)
						return Base64.Decode(Encoding.ASCII.GetBytes(body.ToString()));
					else if (inKey && (continued || line.IndexOf(": ") > 0))
						continued = line.EndsWith("\\");
					else if (inKey)
						body.Append(line);
				}
			}
			// Reached when the data ends before END_MARKER.
			throw new SFTPException("Incorrect file format - should end with '" + END_MARKER + "'");
		}
	}
}
