using System;
using System.IO;
using System.Text;
using EnterpriseDT.Util.Debug;
using System.Security.Cryptography; 
using System.Collections.Generic;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace PemKeys
{
	/// <summary>
	/// Shared PEM state: label, headers, and raw and decrypted key bytes.
	/// </summary>
	class PemKeyBase
	{
		protected string PemLabel; // type of key
		protected string Passphrase; // passphrase
		protected Dictionary<string,string> Headers; // header
		protected byte[] KeyBlob; // key data, possibly encrypted
		protected byte[] DecryptedKeyBlob; // plaintext key data

		public PemKeyBase()
		{
			this.Headers = new Dictionary<string,string>();
		}

		public string Type { 
			get { return PemLabel; }
			set { PemLabel=value; }
		}

		public byte[] GetKeyBlob()
		{
			return KeyBlob;
		}

		public void SetKeyBlob(byte[] keyBlob)
		{
			KeyBlob=keyBlob;
		}

		public byte[] GetDecryptedKeyBlob()
		{
			return DecryptedKeyBlob;
		}


		/*
		 * This is the canonical OpenSSH hash for generating
		 * aes-128-cbc or des-ede3-cbc symmetric keys from a password.
		 */
		protected byte[] DeriveKey(string password, string cipheralg, byte[] IV, int bytelen) 
		{
			// Encoding.ASCII turns non-ASCII password characters into '?'.
			byte[] passwd = ASCIIEncoding.ASCII.GetBytes(password);
			byte[] key = new byte[bytelen];
			// Rounds the working buffer up to whole 16-byte MD5 digests: 16 stays 16, and 24 or 32
			// become 32.
			int index = (int)((bytelen & 0xFFFFFFF0));
			if ((bytelen & 0xF) != 0) 
			{
				index = index + 16;
			}
			byte[] bKey = new byte[index];
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			CryptoStream cs = new CryptoStream(Stream.Null, md5, CryptoStreamMode.Write); 
			// Each block is MD5(previous digest + password + salt), and the first block omits the
			// previous digest. For 24 bytes, two digests are made and the first 24 bytes are kept.
			for(int i=0; i+16<=bKey.Length; ) 
			{ 
				cs.Write(passwd, 0, passwd.Length); // update with password
				cs.Write(IV, 0, IV.Length); // update with IV
				cs.FlushFinalBlock(); 
				cs.Close(); 
				byte[] _hash = md5.Hash;
				Array.Copy(_hash, 0, bKey, i, _hash.Length); 
				i = i + _hash.Length; 
				md5 = new MD5CryptoServiceProvider(); 
				cs = new CryptoStream(Stream.Null, md5, CryptoStreamMode.Write); 
				cs.Write(_hash, 0, _hash.Length); 
			} 
			Array.Copy(bKey, 0, key, 0, key.Length);
			// Only 3DES keys go through ApplyOddParity; AES keys are used as derived.
			if(cipheralg=="DES-EDE3-CBC") ApplyOddParity(key);
			return key;
		}

		/// <summary>
		/// Keeps each byte's upper seven bits and sets the low bit to the XOR of bits 1 through 7.
		/// </summary>
		protected void ApplyOddParity(byte[] a)
		{
			int tmp;
			for(int i=0; i<a.Length; i++) 
			{ 
				tmp = a[i]; 
				a[i] = (byte)((tmp & (int)(0xfe)) |  
					      (((tmp >> 1) ^ 
						 (tmp >> 2) ^ 
						 (tmp >> 3) ^ 
						 (tmp >> 4) ^ 
						 (tmp >> 5) ^ 
						 (tmp >> 6) ^ 
						 (tmp >> 7)) & 
					       0x01)); 
			}
		}

		protected static readonly char[] HexDigits = "0123456789ABCDEF".ToCharArray();
	}
}
