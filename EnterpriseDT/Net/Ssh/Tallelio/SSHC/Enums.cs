namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// SSH2 message numbers (RFC 4250 section 4.1)
	/// </summary>
	public enum PacketType : byte
	{
		/// <summary>
		/// Numbers 30 to 49 are reused by each key exchange method, so several names below share a
		/// value. The state of the exchange decides which meaning a received byte has.
		/// </summary>
		SSH_MSG_DISCONNECT = 1,
		SSH_MSG_IGNORE = 2,
		SSH_MSG_UNIMPLEMENTED = 3,
		SSH_MSG_DEBUG = 4,
		SSH_MSG_SERVICE_REQUEST = 5,
		SSH_MSG_SERVICE_ACCEPT = 6,
		SSH_MSG_EXT_INFO = 7,
		SSH_MSG_KEXINIT = 20,
		SSH_MSG_NEWKEYS = 21,
		SSH_MSG_KEXDH_INIT = 30,
		SSH_MSG_KEXDH_REPLY = 31,
		/// <summary>
		/// Same value as SSH_MSG_KEXDH_INIT. Casting a byte back to this enum cannot tell the two
		/// apart.
		/// </summary>
		SSH_MSG_KEX_ECDH_INIT = 30,
		SSH_MSG_KEX_ECDH_REPLY = 31,
		/// <summary>
		/// Same value as SSH_MSG_KEXDH_REPLY. Only the WAIT_KEXDH_GEX_GROUP state makes 31 a group
		/// message.
		/// </summary>
		SSH_MSG_KEX_DH_GEX_GROUP = 31,
		SSH_MSG_KEX_DH_GEX_INIT = 32,
		SSH_MSG_KEX_DH_GEX_REPLY = 33,
		SSH_MSG_KEX_DH_GEX_REQUEST = 34,
		SSH_MSG_USERAUTH_REQUEST = 50,
		SSH_MSG_USERAUTH_FAILURE = 51,
		SSH_MSG_USERAUTH_SUCCESS = 52,
		SSH_MSG_USERAUTH_BANNER = 53,
		SSH_MSG_USERAUTH_INFO_REQUEST = 60,
		/// <summary>
		/// Same value as SSH_MSG_USERAUTH_INFO_REQUEST. The authentication method in use decides
		/// which one it is.
		/// </summary>
		SSH_MSG_USERAUTH_PK_OK = 60,
		SSH_MSG_USERAUTH_INFO_RESPONSE = 61,
		SSH_MSG_GLOBAL_REQUEST = 80,
		SSH_MSG_REQUEST_SUCCESS = 81,
		SSH_MSG_REQUEST_FAILURE = 82,
		SSH_MSG_CHANNEL_OPEN = 90,
		SSH_MSG_CHANNEL_OPEN_CONFIRMATION = 91,
		SSH_MSG_CHANNEL_OPEN_FAILURE = 92,
		SSH_MSG_CHANNEL_WINDOW_ADJUST = 93,
		SSH_MSG_CHANNEL_DATA = 94,
		SSH_MSG_CHANNEL_EXTENDED_DATA = 95,
		SSH_MSG_CHANNEL_EOF = 96,
		SSH_MSG_CHANNEL_CLOSE = 97,
		SSH_MSG_CHANNEL_REQUEST = 98,
		SSH_MSG_CHANNEL_SUCCESS = 99,
		SSH_MSG_CHANNEL_FAILURE = 100
	}

	/// <summary>
	/// What a channel carries
	/// </summary>
	public enum ChannelType
	{
		SFTP,
		Exec,
		SCP
	}

	public enum CipherAlgorithm
	{
		TripleDES,
		Blowfish,
		AES128,
		AES192,
		AES256,
		AES_CTR_128,
		AES_CTR_192,
		AES_CTR_256,
		AES_GCM_128,
		AES_GCM_256
	}

	public enum PublicKeyAlgorithm
	{
		DSA,
		RSA,
		ECDSAsha2Nistp256,
		ECDSAsha2Nistp384,
		ECDSAsha2Nistp521,
		RSA_SHA2_256,
		RSA_SHA2_512,
		Ed25519
	}

	public enum KeyExchangeMethod
	{
		DiffieHellmanGroup1Sha1,
		DiffieHellmanGroup14Sha1,
		DiffieHellmanGroupExchangeSha1,
		DiffieHellmanGroupExchangeSha256,
		DiffieHellmanGroup14Sha256,
		DiffieHellmanGroup15Sha512,
		DiffieHellmanGroup16Sha512,
		DiffieHellmanGroup17Sha512,
		DiffieHellmanGroup18Sha512,
		ECDHsha2Nistp256,
		ECDHsha2Nistp384,
		ECDHsha2Nistp521
	}

	public enum CompressionAlgorithm
	{
		None,
		Zlib
	}

	/// <summary>
	/// The answer to a port forwarding request from the server
	/// </summary>
	internal class PortForwardingCheckResult
	{
		/// <summary>
		/// When false, reason_code and reason_message carry the refusal sent back to the server.
		/// </summary>
		public bool allowed;
		public ISSHChannelEventReceiver channel;
		public int reason_code;
		public string reason_message;
	}
}
