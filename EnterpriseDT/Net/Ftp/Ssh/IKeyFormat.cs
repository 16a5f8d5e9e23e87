using System;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// A public key file format
	/// </summary>
	internal interface IPublicKeyFormat
	{
		/// <summary>
		/// Whether the specified byte sequence is in this format
		/// </summary>
		bool IsFormatted(byte[] formattedKey);

		/// <summary>
		/// The SSH public key blob held in the formatted key
		/// </summary>
		byte[] GetKeyBlob(byte[] formattedKey);

		/// <summary>
		/// The algorithm name of the formatted key
		/// </summary>
		string GetAlgorithm(byte[] formattedKey);
	}

	/// <summary>
	/// A private key file format
	/// </summary>
	internal interface IPrivateKeyFormat
	{
		/// <summary>
		/// Reads the key pair, decrypting it with passphrase if it is encrypted
		/// </summary>
		KeyPair GetKeyPair(byte[] formattedKey, string passphrase);
	}
}
