using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// A keyed message authentication code over sequence number and packet
	/// </summary>
	internal interface MAC
	{
		/// <summary>
		/// The MAC of data[offset .. offset+length)
		/// </summary>
		byte[] ComputeHash(byte[] data, int offset, int length);
		/// <summary>Length in bytes of the MAC sent</summary>
		int Size { get; }
		/// <summary>encrypt-then-mac: the MAC covers the encrypted packet</summary>
		bool EncryptThenMac { get; }
	}

	/// <summary>
	/// HMAC over a BouncyCastle digest, cut to Size bytes for the -96 variants
	/// </summary>
	internal class HMACAdapter : MAC
	{
		private HMac _mac;
		private int _size;
		private bool _etm;

		internal HMACAdapter(IDigest digest, byte[] key, int size, bool etm)
		{
			_mac = new HMac(digest);
			_mac.Init(new KeyParameter(key));
			_size = size;
			_etm = etm;
		}

		public int Size
		{
			get { return _size; }
		}

		public bool EncryptThenMac
		{
			get { return _etm; }
		}

		/// <summary>
		/// HMac.DoFinal resets the digest, so one adapter serves every packet in turn. Keys are set
		/// once in the constructor.
		/// </summary>
		public byte[] ComputeHash(byte[] data, int offset, int length)
		{
			_mac.BlockUpdate(data, offset, length);
			byte[] result = new byte[_mac.GetMacSize()];
			_mac.DoFinal(result, 0);
			// The -96 variants keep only the first bytes of the digest. For example, hmac-sha1-96
			// sends bytes 0 to 11 of SHA-1's 20.
			if (_size == result.Length)
				return result;
			byte[] cut = new byte[_size];
			Array.Copy(result, cut, _size);
			return cut;
		}
	}

	/// <summary>
	/// Makes MACs and translates between their SSH2 names and the enum
	/// </summary>
	internal class MACFactory
	{
		public static MAC CreateMAC(MACAlgorithm algorithm, byte[] key)
		{
			switch (algorithm)
			{
				// The third argument is the number of MAC bytes sent on the wire. The key length
				// comes from GetKeySize.
				case MACAlgorithm.HMAC_SHA1: return new HMACAdapter(new Sha1Digest(), key, 20, false);
				case MACAlgorithm.HMAC_SHA1_96: return new HMACAdapter(new Sha1Digest(), key, 12, false);
				case MACAlgorithm.HMAC_MD5: return new HMACAdapter(new MD5Digest(), key, 16, false);
				case MACAlgorithm.HMAC_MD5_96: return new HMACAdapter(new MD5Digest(), key, 12, false);
				case MACAlgorithm.HMAC_SHA2_256: return new HMACAdapter(new Sha256Digest(), key, 32, false);
				case MACAlgorithm.HMAC_SHA2_512: return new HMACAdapter(new Sha512Digest(), key, 64, false);
				case MACAlgorithm.HMAC_SHA2_256_ETM: return new HMACAdapter(new Sha256Digest(), key, 32, true);
				case MACAlgorithm.HMAC_SHA2_512_ETM: return new HMACAdapter(new Sha512Digest(), key, 64, true);
				default:
					throw new SSHException("unknown algorithm " + algorithm);
			}
		}

		public static string AlgorithmToSSH2Name(MACAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case MACAlgorithm.HMAC_SHA1: return "hmac-sha1";
				case MACAlgorithm.HMAC_SHA1_96: return "hmac-sha1-96";
				case MACAlgorithm.HMAC_MD5: return "hmac-md5";
				case MACAlgorithm.HMAC_MD5_96: return "hmac-md5-96";
				case MACAlgorithm.HMAC_SHA2_256: return "hmac-sha2-256";
				case MACAlgorithm.HMAC_SHA2_512: return "hmac-sha2-512";
				case MACAlgorithm.HMAC_SHA2_256_ETM: return "hmac-sha2-256-etm@openssh.com";
				case MACAlgorithm.HMAC_SHA2_512_ETM: return "hmac-sha2-512-etm@openssh.com";
				default:
					throw new SSHException("unknown algorithm " + algorithm);
			}
		}

		public static MACAlgorithm SSH2NameToAlgorithm(string name)
		{
			// HMAC_NONE is skipped because AlgorithmToSSH2Name throws for it.
			foreach (MACAlgorithm a in Enum.GetValues(typeof(MACAlgorithm)))
			{
				// Names must match exactly and are case sensitive.
				if (a != MACAlgorithm.HMAC_NONE && AlgorithmToSSH2Name(a) == name)
					return a;
			}
			throw new SSHException("unknown MAC name " + name);
		}

		/// <summary>
		/// Key length in bytes
		/// </summary>
		public static int GetKeySize(MACAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case MACAlgorithm.HMAC_MD5:
				case MACAlgorithm.HMAC_MD5_96: return 16;
				case MACAlgorithm.HMAC_SHA2_256:
				case MACAlgorithm.HMAC_SHA2_256_ETM: return 32;
				case MACAlgorithm.HMAC_SHA2_512:
				case MACAlgorithm.HMAC_SHA2_512_ETM: return 64;
				// Covers both SHA-1 variants and any value not listed above.
				default: return 20;
			}
		}
	}

	/// <summary>
	/// Makes compressors and translates between their SSH2 names and the enum
	/// </summary>
	internal class CompressionFactory
	{
		public static EnterpriseDT.Net.Ftp.Ssh.SSHCompression CreateCompression(CompressionAlgorithm algorithm, EnterpriseDT.Net.Ftp.Ssh.CompressionType type)
		{
			// Null means no compression. Callers pass it straight on as the compressor.
			if (algorithm == CompressionAlgorithm.None)
				return null;
			EnterpriseDT.Net.Ftp.Ssh.ZlibCompression c = new EnterpriseDT.Net.Ftp.Ssh.ZlibCompression();
			c.Init(type, Org.BouncyCastle.Utilities.Zlib.JZlib.Z_DEFAULT_COMPRESSION);
			return c;
		}

		public static string AlgorithmToSSH2Name(CompressionAlgorithm algorithm)
		{
			// Any value other than Zlib maps to "none".
			return algorithm == CompressionAlgorithm.Zlib ? "zlib" : "none";
		}

		public static CompressionAlgorithm SSH2NameToAlgorithm(string name)
		{
			if (name == "zlib")
				return CompressionAlgorithm.Zlib;
			if (name == "none")
				return CompressionAlgorithm.None;
			throw new SSHException("unknown compression name " + name);
		}
	}
}
