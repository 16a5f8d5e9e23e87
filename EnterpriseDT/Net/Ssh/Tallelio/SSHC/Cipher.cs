using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// A symmetric cipher working in place on whole blocks
	/// </summary>
	internal interface Cipher
	{
		void Encrypt(byte[] data, int offset, int len, byte[] result, int result_offset);
		void Decrypt(byte[] data, int offset, int len, byte[] result, int result_offset);
		int BlockSize { get; }
	}

	/// <summary>
	/// CBC and CTR ciphers over a BouncyCastle block cipher. The state runs on from packet to
	/// packet, as SSH wants.
	/// </summary>
	internal class BlockCipherAdapter : Cipher
	{
		private IBlockCipher _cipher;
		private bool _forEncryption;
		private bool _initialised;
		private ICipherParameters _params;

		internal BlockCipherAdapter(IBlockCipher cipher, byte[] key, byte[] iv)
		{
			_cipher = cipher;
			int bs = cipher.GetBlockSize();
			byte[] blockIV = new byte[bs];
			Array.Copy(iv, 0, blockIV, 0, bs);
			_params = new ParametersWithIV(new KeyParameter(key), blockIV);
		}

		public int BlockSize
		{
			get { return _cipher.GetBlockSize(); }
		}

		public void Encrypt(byte[] data, int offset, int len, byte[] result, int result_offset)
		{
			Process(true, data, offset, len, result, result_offset);
		}

		public void Decrypt(byte[] data, int offset, int len, byte[] result, int result_offset)
		{
			Process(false, data, offset, len, result, result_offset);
		}

		private void Process(bool forEncryption, byte[] data, int offset, int len, byte[] result, int result_offset)
		{
			if (!_initialised || _forEncryption != forEncryption)
			{
				_cipher.Init(forEncryption, _params);
				_forEncryption = forEncryption;
				_initialised = true;
			}
			int bs = _cipher.GetBlockSize();
			if (len % bs != 0)
				throw new SSHException("Data length " + len + " is not a multiple of the block size " + bs);
			for (int i = 0; i < len; i += bs)
				_cipher.ProcessBlock(data, offset + i, result, result_offset + i);
		}
	}

	/// <summary>
	/// aes128-gcm@openssh.com and aes256-gcm@openssh.com (RFC 5647 as OpenSSH uses it): the
	/// packet length is sent in clear as associated data, and the 12-byte nonce's last 8 bytes
	/// count packets.
	/// </summary>
	internal class AESGCMCipher : Cipher
	{
		internal const int TAG_SIZE = 16;
		private byte[] _key;
		private byte[] _nonce = new byte[12];

		internal AESGCMCipher(byte[] key, byte[] iv)
		{
			_key = key;
			Array.Copy(iv, 0, _nonce, 0, 12);
		}

		public int BlockSize
		{
			get { return 16; }
		}

		/// <summary>
		/// Seals data[offset+4 .. offset+len) with the 4-byte length before it as associated
		/// data; result gets the length, the ciphertext and the tag (len + TAG_SIZE bytes)
		/// </summary>
		public void Encrypt(byte[] data, int offset, int len, byte[] result, int result_offset)
		{
			GcmBlockCipher gcm = new GcmBlockCipher(new AesEngine());
			gcm.Init(true, new AeadParameters(new KeyParameter(_key), TAG_SIZE * 8, (byte[])_nonce.Clone()));
			gcm.ProcessAadBytes(data, offset, 4);
			Array.Copy(data, offset, result, result_offset, 4);
			int n = gcm.ProcessBytes(data, offset + 4, len - 4, result, result_offset + 4);
			gcm.DoFinal(result, result_offset + 4 + n);
			IncrementNonce();
		}

		/// <summary>
		/// Opens data[offset .. offset+len) laid out as Encrypt writes it (len includes the
		/// tag); result gets the plain payload part after the length. Throws when the tag fails.
		/// </summary>
		public void Decrypt(byte[] data, int offset, int len, byte[] result, int result_offset)
		{
			GcmBlockCipher gcm = new GcmBlockCipher(new AesEngine());
			gcm.Init(false, new AeadParameters(new KeyParameter(_key), TAG_SIZE * 8, (byte[])_nonce.Clone()));
			gcm.ProcessAadBytes(data, offset, 4);
			try
			{
				int n = gcm.ProcessBytes(data, offset + 4, len - 4, result, result_offset);
				gcm.DoFinal(result, result_offset + n);
			}
			catch (InvalidCipherTextException)
			{
				throw new SSHException("MAC Error");
			}
			IncrementNonce();
		}

		private void IncrementNonce()
		{
			for (int i = 11; i >= 4; i--)
			{
				if (++_nonce[i] != 0)
					break;
			}
		}
	}

	/// <summary>
	/// Makes ciphers and translates between their SSH2 names and the enum
	/// </summary>
	internal class CipherFactory
	{
		/// <summary>
		/// iv may be longer than a block: the first block's worth is used
		/// </summary>
		public static Cipher CreateCipher(CipherAlgorithm algorithm, byte[] key, byte[] iv)
		{
			switch (algorithm)
			{
				case CipherAlgorithm.TripleDES:
					return new BlockCipherAdapter(new CbcBlockCipher(new DesEdeEngine()), key, iv);
				case CipherAlgorithm.Blowfish:
					return new BlockCipherAdapter(new CbcBlockCipher(new BlowfishEngine()), key, iv);
				case CipherAlgorithm.AES128:
				case CipherAlgorithm.AES192:
				case CipherAlgorithm.AES256:
					return new BlockCipherAdapter(new CbcBlockCipher(new AesEngine()), key, iv);
				case CipherAlgorithm.AES_CTR_128:
				case CipherAlgorithm.AES_CTR_192:
				case CipherAlgorithm.AES_CTR_256:
					return new BlockCipherAdapter(new SicBlockCipher(new AesEngine()), key, iv);
				case CipherAlgorithm.AES_GCM_128:
				case CipherAlgorithm.AES_GCM_256:
					return new AESGCMCipher(key, iv);
				default:
					throw new SSHException("unknown algorithm " + algorithm);
			}
		}

		public static string AlgorithmToSSH2Name(CipherAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case CipherAlgorithm.TripleDES: return "3des-cbc";
				case CipherAlgorithm.Blowfish: return "blowfish-cbc";
				case CipherAlgorithm.AES128: return "aes128-cbc";
				case CipherAlgorithm.AES192: return "aes192-cbc";
				case CipherAlgorithm.AES256: return "aes256-cbc";
				case CipherAlgorithm.AES_CTR_128: return "aes128-ctr";
				case CipherAlgorithm.AES_CTR_192: return "aes192-ctr";
				case CipherAlgorithm.AES_CTR_256: return "aes256-ctr";
				case CipherAlgorithm.AES_GCM_128: return "aes128-gcm@openssh.com";
				case CipherAlgorithm.AES_GCM_256: return "aes256-gcm@openssh.com";
				default:
					throw new SSHException("unknown algorithm " + algorithm);
			}
		}

		public static CipherAlgorithm SSH2NameToAlgorithm(string name)
		{
			foreach (CipherAlgorithm a in Enum.GetValues(typeof(CipherAlgorithm)))
			{
				if (AlgorithmToSSH2Name(a) == name)
					return a;
			}
			throw new SSHException("unknown cipher name " + name);
		}

		/// <summary>
		/// Key length in bytes
		/// </summary>
		public static int GetKeySize(CipherAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case CipherAlgorithm.TripleDES: return 24;
				case CipherAlgorithm.Blowfish: return 16;
				case CipherAlgorithm.AES128:
				case CipherAlgorithm.AES_CTR_128:
				case CipherAlgorithm.AES_GCM_128: return 16;
				case CipherAlgorithm.AES192:
				case CipherAlgorithm.AES_CTR_192: return 24;
				default: return 32;
			}
		}

		/// <summary>
		/// IV length in bytes: a block, or the 12-byte nonce for GCM
		/// </summary>
		public static int GetIVSize(CipherAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case CipherAlgorithm.TripleDES:
				case CipherAlgorithm.Blowfish: return 8;
				case CipherAlgorithm.AES_GCM_128:
				case CipherAlgorithm.AES_GCM_256: return 12;
				default: return 16;
			}
		}

		public static bool IsAEAD(CipherAlgorithm algorithm)
		{
			return algorithm == CipherAlgorithm.AES_GCM_128 || algorithm == CipherAlgorithm.AES_GCM_256;
		}
	}
}
