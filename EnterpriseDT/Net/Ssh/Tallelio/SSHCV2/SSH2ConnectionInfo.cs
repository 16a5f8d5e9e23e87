using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2
{
	/// <summary>
	/// What the key exchange decided. The fields (written by the key exchange) and the
	/// properties (read by the connection) are the same storage.
	/// </summary>
	internal class SSH2ConnectionInfo
	{
		internal string _serverVersionString;
		internal string _clientVersionString;
		/// <summary>
		/// These offered name lists have no property, so only code with access to the fields reads
		/// them.
		/// </summary>
		internal string _supportedKEXAlgorithms;
		internal string _supportedHostKeyAlgorithms;
		internal string _supportedCipherAlgorithms;
		internal string _supportedMACAlgorithms;
		internal string _supportedCompressionAlgorithms;
		internal KeyExchangeMethod _keyExchangeMethod;
		internal PublicKeyAlgorithm _algorithmForHostKeyVerification;
		/// <summary>
		/// Transmission and reception are kept apart because SSH negotiates each direction on its
		/// own, so the two may differ.
		/// </summary>
		internal CipherAlgorithm _algorithmForTransmission;
		internal CipherAlgorithm _algorithmForReception;
		internal MACAlgorithm _macForTransmission;
		internal MACAlgorithm _macForReception;
		internal CompressionAlgorithm _compressionForTransmission;
		internal CompressionAlgorithm _compressionForReception;
		internal PublicKey _hostkey;
		/// <summary>Signature algorithms the server accepts for user keys (server-sig-algs)</summary>
		internal string _serverSignatureAlgorithms;

		/// <summary>
		/// The properties are read-only. Only the key exchange's writes to the fields set these
		/// values.
		/// </summary>
		internal string ServerVersionString { get { return _serverVersionString; } }
		internal string ClientVersionString { get { return _clientVersionString; } }
		internal KeyExchangeMethod MethodForKeyExchange { get { return _keyExchangeMethod; } }
		internal PublicKeyAlgorithm AlgorithmForHostKeyVerification { get { return _algorithmForHostKeyVerification; } }
		internal CipherAlgorithm AlgorithmForTransmission { get { return _algorithmForTransmission; } }
		internal CipherAlgorithm AlgorithmForReception { get { return _algorithmForReception; } }
		internal MACAlgorithm MACForTransmission { get { return _macForTransmission; } }
		internal MACAlgorithm MACForReception { get { return _macForReception; } }
		internal CompressionAlgorithm CompressionForTransmission { get { return _compressionForTransmission; } }
		internal CompressionAlgorithm CompressionForReception { get { return _compressionForReception; } }
		internal PublicKey HostKey { get { return _hostkey; } }
	}
}
