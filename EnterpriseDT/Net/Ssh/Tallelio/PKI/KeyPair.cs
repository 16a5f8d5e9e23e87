using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace EnterpriseDT.Net.Ssh.Tallelio.PKI
{
	/// <summary>
	/// Makes signatures in SSH's form (the signature part of an SSH signature blob)
	/// </summary>
	public interface ISigner
	{
		byte[] Sign(byte[] data);
	}

	/// <summary>
	/// Checks signatures in SSH's form; throws when one does not match
	/// </summary>
	public interface IVerifier
	{
		void Verify(byte[] data, byte[] expecteddata);
	}

	/// <summary>
	/// A private key with its public key
	/// </summary>
	public abstract class KeyPair
	{
		/// <summary>
		/// The signature algorithm used (for RSA keys, ssh-rsa or one of the rsa-sha2 ones)
		/// </summary>
		public abstract PublicKeyAlgorithm KeyAlgorithm { get; set; }

		/// <summary>
		/// The algorithm of the key itself
		/// </summary>
		public abstract PublicKeyAlgorithm KeyFormat { get; }

		public abstract PublicKey PublicKey { get; }
	}

	/// <summary>
	/// A public key, readable from and writable to SSH's public key blob
	/// </summary>
	public abstract class PublicKey : IVerifier
	{
		/// <summary>
		/// The signature algorithm (for RSA keys, ssh-rsa or one of the rsa-sha2 ones)
		/// </summary>
		public abstract PublicKeyAlgorithm Algorithm { get; set; }

		/// <summary>
		/// The SSH public key blob (string algorithm name, then the key's fields)
		/// </summary>
		public abstract byte[] GetBlob();

		public abstract void Verify(byte[] data, byte[] expecteddata);

		/// <summary>
		/// Base64 of the SHA-256 of the blob, as OpenSSH shows fingerprints
		/// </summary>
		public string Fingerprint
		{
			get
			{
				using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
					return "SHA256:" + Convert.ToBase64String(sha.ComputeHash(GetBlob())).TrimEnd('=');
			}
		}

		public override bool Equals(object obj)
		{
			PublicKey other = obj as PublicKey;
			if (other == null)
				return false;
			byte[] a = GetBlob(), b = other.GetBlob();
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		public override int GetHashCode()
		{
			return Convert.ToBase64String(GetBlob()).GetHashCode();
		}
	}
}
