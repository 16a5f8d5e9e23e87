using System;
using System.Security.Cryptography;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// Decides whether the server's host key is accepted
	/// </summary>
	internal delegate bool HostKeyCheckCallback(string host, int port, PublicKey key);

	/// <summary>
	/// Settings of one SSH connection: algorithms offered (in order of preference), the
	/// account, and the limits of channels
	/// </summary>
	internal class SSHConnectionParameter
	{
		internal RandomNumberGenerator Random = RandomNumberGenerator.Create();

		internal KeyExchangeMethod[] PreferableKeyExchangeMethods = new KeyExchangeMethod[] {
			KeyExchangeMethod.ECDHsha2Nistp256, KeyExchangeMethod.ECDHsha2Nistp384, KeyExchangeMethod.ECDHsha2Nistp521,
			KeyExchangeMethod.DiffieHellmanGroupExchangeSha256, KeyExchangeMethod.DiffieHellmanGroup14Sha256,
			KeyExchangeMethod.DiffieHellmanGroup14Sha1, KeyExchangeMethod.DiffieHellmanGroupExchangeSha1 };

		internal PublicKeyAlgorithm[] PreferableHostKeyAlgorithms = new PublicKeyAlgorithm[] {
			PublicKeyAlgorithm.ECDSAsha2Nistp256, PublicKeyAlgorithm.ECDSAsha2Nistp384, PublicKeyAlgorithm.ECDSAsha2Nistp521,
			PublicKeyAlgorithm.Ed25519, PublicKeyAlgorithm.RSA_SHA2_512, PublicKeyAlgorithm.RSA_SHA2_256,
			PublicKeyAlgorithm.RSA, PublicKeyAlgorithm.DSA };

		internal CipherAlgorithm[] PreferableCipherAlgorithms = new CipherAlgorithm[] {
			CipherAlgorithm.AES_CTR_128, CipherAlgorithm.AES_CTR_192, CipherAlgorithm.AES_CTR_256,
			CipherAlgorithm.AES_GCM_128, CipherAlgorithm.AES_GCM_256,
			CipherAlgorithm.AES128, CipherAlgorithm.AES192, CipherAlgorithm.AES256,
			CipherAlgorithm.TripleDES, CipherAlgorithm.Blowfish };

		internal MACAlgorithm[] PreferableMACAlgorithms = new MACAlgorithm[] {
			MACAlgorithm.HMAC_SHA2_256_ETM, MACAlgorithm.HMAC_SHA2_512_ETM,
			MACAlgorithm.HMAC_SHA2_256, MACAlgorithm.HMAC_SHA2_512, MACAlgorithm.HMAC_SHA1 };

		internal CompressionAlgorithm[] PreferableCompressionAlgorithms = new CompressionAlgorithm[] {
			CompressionAlgorithm.None };

		/// <summary>Host and port, for the host key check</summary>
		internal string Host;
		internal int Port = 22;

		internal string UserName;
		internal string Password;
		/// <summary>Key for publickey authentication</summary>
		internal KeyPair IdentityKey;
		internal EnterpriseDT.Net.Ssh.AuthenticationType AuthenticationType = EnterpriseDT.Net.Ssh.AuthenticationType.Password;

		/// <summary>null accepts any host key</summary>
		internal HostKeyCheckCallback KeyCheck;

		/// <summary>Timeout in milliseconds for each reply awaited</summary>
		internal int Timeout = 30000;

		/// <summary>Window offered to the server on each channel</summary>
		internal int WindowSize = 131072;
		/// <summary>Largest data packet the server may send on a channel</summary>
		internal int MaxPacketSize = 32768;

		/// <summary>Version line sent, without the line terminator</summary>
		internal string ClientVersion = "SSH-2.0-FtpShell";
	}
}
