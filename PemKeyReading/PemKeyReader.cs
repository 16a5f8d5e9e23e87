using System;
using System.IO;
using System.Text;
using EnterpriseDT.Util.Debug;
using System.Security.Cryptography;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using PemStringBuilder = System.Text.StringBuilder;

namespace PemKeyReading
{
	/// <summary>
	/// Parses a PEM private key: the BEGIN label, "Name: value" headers, then the base64 body. The
	/// body is decrypted when a DEK-Info header is present.
	/// </summary>
	class PemKeyReader : PemKeys.PemKeyBase
	{
		private static readonly Logger Log = Logger.GetLogger("PEMReader");

		public PemKeyReader(byte[] buf, string password)
		{
			Passphrase = password;
			StreamReader br = new StreamReader(new MemoryStream(buf)); 
			KeyBlob = ReadPem(br);
			DecryptedKeyBlob = DecryptKey(KeyBlob, password);
		}

		/// <summary>
		/// This constructor does not decrypt, so DecryptedKeyBlob stays unset until SetPassphrase
		/// is called.
		/// </summary>
		public PemKeyReader(byte[] buf)
		{
			StreamReader br = new StreamReader(new MemoryStream(buf));
			KeyBlob = ReadPem(br);
		}


		/// <summary>
		/// Sets the password required to decrypt protected keys. Must be invoked
		/// after the constructor.
		/// </summary>
		/// <param name="password">Password to decrypt key.</param>
		public void SetPassphrase(string password) 
		{
			DecryptedKeyBlob = DecryptKey(KeyBlob, password);
		}

		private byte[] ReadPem(StreamReader br)
		{
			int linecount=0;

			string line;

			// Search header -----BEGIN [DSA|RSA] PRIVATE KEY-----
			while ((line=br.ReadLine())!=null)
			{
				linecount++;
				// Lines before the first dash-delimited line are skipped. The first such line must
				// be a BEGIN line, or the read fails.
				if(line.StartsWith("-----") && line.EndsWith("-----")) 
				{
					if(line.StartsWith("-----BEGIN ")) 
					{
						// The label sits between the markers, e.g. "-----BEGIN RSA PRIVATE
						// KEY-----" gives "RSA PRIVATE KEY".
						PemLabel = line.Substring("-----BEGIN ".Length, line.Length-"-----".Length-"-----BEGIN ".Length);
						break;
					}
					else 
					{
						throw new IOException("Invalid PEM boundary at line " + linecount + ": " + line);
					}
				}
			}

			while ((line=br.ReadLine())!=null) 
			{ 
				linecount ++;
				int i=line.IndexOf(':');
				// no colon tells us we've found the end of the header region
				if (i == -1)
				{
					// This line is not a header; it becomes the first body line.
					break;
				}
				string name = line.Substring(0,i).Trim();
				// A trailing backslash continues the value. Lines are read until one has no
				// backslash, and the parts are joined with single spaces.
				if (line.EndsWith("\\"))
				{
					string value_Renamed = line.Substring(i+1,line.Length-1-(i+1)).Trim();
					PemStringBuilder sb = new PemStringBuilder(value_Renamed);
					while ((line=br.ReadLine())!=null)
					{
						linecount++;
						if (line.EndsWith("\\"))
						{
							sb.Append(" ").Append(line.Substring(0,line.Length-1).Trim());
						}
						else
						{
							sb.Append(" ").Append(line.Trim());
							break;
						}
					}
				}
				else
				{
					string value_Renamed = line.Substring(i+1).Trim();
					// Dictionary.Add throws if a header name repeats.
					Headers.Add(name, value_Renamed); 
				}
			}

			// Reached when the input ends before any body line, including when no BEGIN line was
			// found.
			if(line==null) 
			{
				throw new IOException("The key format is invalid! OpenSSH formatted keys must begin with -----BEGIN RSA or -----BEGIN DSA");
			}

			PemStringBuilder b64Data = new PemStringBuilder(line);
			while ((line=br.ReadLine())!=null) 
			{ 
				linecount++;
				// Search footer -----END [DSA|RSA] PRIVATE KEY-----
				if(line.StartsWith("-----") && line.EndsWith("-----")) 
				{
					// The footer must carry the same label as the header. Any other dash-delimited
					// line throws.
					if(line.StartsWith("-----END " + PemLabel))
					{
						break;
					}
					else 
					{
						throw new IOException("Invalid PEM end boundary at line " + linecount + ": " + line);
					}
				}
				b64Data.Append(line); 
			}
			byte[] retVal = Base64Codec.Decode(Encoding.ASCII.GetBytes(b64Data.ToString()));

			// return base64 decoded data
			return retVal;
		}

		private byte[] DecryptKey(byte[] seed, string password) 
		{	      
			if (Headers.ContainsKey("DEK-Info")) 
			{
				string str = Headers["DEK-Info"];
				// DEK-Info is "ALGORITHM,HEXIV". With no comma, ind is -1 and Substring throws.
				int ind=str.IndexOf(',');
				string algstr = str.Substring(0,ind);
				Log.Debug("keyAlgorithm="+algstr);
				CipherAlgorithm algor = CipherAlgorithm.TripleDES;
				// passlen is the key length in bytes: 24 for 3DES, and 16, 24 or 32 for AES-128,
				// AES-192 and AES-256.
				int passlen = 24;
				if("DES-EDE3-CBC"==algstr) 
				{
					algor = CipherAlgorithm.TripleDES;
				}
				else if("AES-128-CBC"==algstr) 
				{
					algor = CipherAlgorithm.AES128;
					passlen = 16;
				}
				else if("AES-192-CBC"==algstr) 
				{
					algor = CipherAlgorithm.AES192;
					passlen = 24;
				}
				else if("AES-256-CBC"==algstr) 
				{
					algor = CipherAlgorithm.AES256;
					passlen = 32;
				}
				else 
				{
					throw new SFTPException( "Unsupported passphrase algorithm: "+algstr );
				}

				string str2 = str.Substring(ind+1); 
				byte[] IV = HandleFormatter.FromHex(str2);
				byte[] IV2 = IV;
				// Only the first 8 IV bytes salt the key derivation, while the cipher gets the
				// full IV. A 16-byte AES IV gives an 8-byte salt.
				if(IV.Length>8) 
				{ 
					IV2=new byte[8]; 
					Array.Copy(IV, 0, IV2, 0, 8); 
				} 
				byte[] keydata = DeriveKey(password, algstr, IV2, passlen);
				IBlockCipher cipher = CipherFactory.CreateCipher(algor, keydata, IV);

				byte[] data = new byte[seed.Length];
				cipher.Decrypt(seed, 0, seed.Length, data, 0);
				return RemovePadding(data);
			}
			return seed;
		}

		private byte[] RemovePadding(byte[] dataEn) 
		{     
			// The last byte is read as a PKCS#5/7 pad count, so 0x04 drops 4 bytes. An empty
			// array, or a count larger than the data, throws.
			int padding = dataEn[dataEn.Length-1];
			byte[] data = null;
			if(padding!=0) 
			{
				int destlen = dataEn.Length-(int)padding;
				data = new byte[destlen];
				Array.Copy(dataEn, data, destlen); 
			}
			else 
			{
				//This key not following PKCS#5,7 padding
				int destlen = GetTrimmedLength(dataEn);
				data = new byte[destlen];
				Array.Copy(dataEn, data, destlen); 
			}
			return data;
		}

		/// <summary>
		/// Returns the length without trailing zero bytes. An all-zero array gives 0.
		/// </summary>
		private int GetTrimmedLength(byte[] trimTarget) 
		{
			int trailing = 0;
			for(int i = trimTarget.Length-1; i>=0; --i) 
			{
				if(trimTarget[i]!=0) return trimTarget.Length-trailing;
				trailing++;
			}
			return 0;
		}
	}
}
