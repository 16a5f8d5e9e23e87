using System;

namespace EnterpriseDT.Net.Ssh
{
	/// <summary>
	/// Key exchange methods that may be offered
	/// </summary>
	[Flags]
	public enum SSHKeyExchangeMethod
	{
		DiffieHellmanGroup1Sha1 = 1,
		DiffieHellmanGroup14Sha1 = 2,
		DiffieHellmanGroupExchangeSha1 = 4,
		DiffieHellmanGroupExchangeSha256 = 8,
		DiffieHellmanGroup14Sha256 = 16,
		DiffieHellmanGroup15Sha512 = 32,
		DiffieHellmanGroup16Sha512 = 64,
		DiffieHellmanGroup17Sha512 = 128,
		DiffieHellmanGroup18Sha512 = 256,
		ECDHsha2Nistp256 = 512,
		ECDHsha2Nistp384 = 1024,
		ECDHsha2Nistp521 = 2048,
		All = 4095
	}

	/// <summary>
	/// Host key algorithms that may be accepted
	/// </summary>
	[Flags]
	public enum SSHPublicKeyAlgorithm
	{
		DSA = 1,
		RSA = 2,
		ECDSAsha2Nistp256 = 4,
		ECDSAsha2Nistp384 = 8,
		ECDSAsha2Nistp521 = 16,
		Ed25519 = 32,
		RSA_sha2_256 = 64,
		RSA_sha2_512 = 128,
		ALL = 255,
		/// <summary>All, with ssh-rsa offered first (a bit of its own)</summary>
		AllPreferRSA = 256 | ALL
	}

	/// <summary>
	/// Ciphers that may be used
	/// </summary>
	[Flags]
	public enum SSHCipherAlgorithm
	{
		TripleDES = 1,
		Blowfish = 2,
		AES128 = 4,
		AES192 = 8,
		AES256 = 16,
		AES_CTR_128 = 32,
		AES_CTR_192 = 64,
		AES_CTR_256 = 128,
		AES_GCM_128 = 256,
		AES_GCM_256 = 512,
		All = 1023
	}

	/// <summary>
	/// MACs that may be used
	/// </summary>
	[Flags]
	public enum SSHMACAlgorithm
	{
		HMACSHA1 = 1,
		HMACMD5 = 2,
		HMAC_SHA1_96 = 4,
		HMAC_MD5_96 = 8,
		HMAC_SHA2_256 = 16,
		HMAC_SHA2_512 = 32,
		HMAC_SHA2_256_ETM = 64,
		HMAC_SHA2_512_ETM = 128,
		All = 255
	}

	/// <summary>
	/// Compression that may be used
	/// </summary>
	[Flags]
	public enum SSHCompressionAlgorithm
	{
		None = 1,
		Zlib = 2,
		All = 3,
		/// <summary>All, with zlib offered first (a bit of its own)</summary>
		AllPreferZlib = 4 | All
	}

	/// <summary>
	/// How the client authenticates itself
	/// </summary>
	public enum AuthenticationType
	{
		Password,
		PublicKey,
		KeyboardInteractive
	}

	/// <summary>
	/// Line terminator for ASCII transfers
	/// </summary>
	public enum LineTerminatorType
	{
		Automatic,
		Windows,
		Unix
	}
}
