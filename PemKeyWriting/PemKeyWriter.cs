using System;
using System.IO;
using System.Security.Cryptography;
using EnterpriseDT.Util.Debug;
using PemStringBuilder = System.Text.StringBuilder;

namespace PemKeyWriting
{
	class PemKeyWriter : PemKeys.PemKeyBase
	{
		public PemKeyWriter()
		{
		}

		/// <summary>
		/// Writes the private key to a stream in PEM format.
		/// </summary>
		/// <param name="bw">Writer to write the key representation to.</param>
		public void WritePem(StreamWriter bw)
		{
			bw.Write("-----BEGIN " + PemLabel + "-----");
			bw.Write("\n");
			foreach (String key in Headers.Keys)
			{
				Object val = Headers[key];
				bw.Write(key + ": ");
				if (key.Length + val.ToString().Length + 2 > 64)
				{
					int j = Math.Max(64 - key.Length - 2, 0);
					bw.WriteLine(val.ToString().Substring(0, j) + "\\");
					for (; j < val.ToString().Length; j += 64)
					{
						if (!(j + 64 < val.ToString().Length))
						{
							bw.WriteLine(val.ToString().Substring(j));
						}
						else
						{
							bw.WriteLine(val.ToString().Substring(j, 64) + "\\");
						}
					}
				}
				else
				{
					bw.WriteLine(val);
				}
			}
			if (Headers.Count>0)
				bw.WriteLine();
			System.String pem = System.Text.Encoding.ASCII.GetString(Base64Codec.Encode(KeyBlob));
			int start = 0, length = pem.Length;
			while (length > 64)
			{
				bw.Write(pem.Substring(start, 64));
				bw.Write("\n");
				start += 64;
				length -= 64;
			}
			bw.Write(pem.Substring(start));
			bw.Write("\n");
			bw.Write("-----END " + PemLabel + "-----");
			bw.Write("\n");
		}

		/// <summary>
		/// Storing to PEM format. If password argument is applied, encrypts the key with Triple-DES.
		/// </summary>
		/// <param name="keyData">Plain key data</param>
		/// <param name="password">Password to encrypt the key. If null, key will not be encrypted.</param>
		public void SetPrivateKey(byte[] keyData, string password)
		{
			if (password == null || password.Length==0)
			{
				SetKeyBlob(keyData);
				return;
			}
			RandomNumberGenerator random = RandomNumberGenerator.Create();
			byte[] bytes = new byte[8];
			random.GetBytes(bytes);
			PemStringBuilder IV = new PemStringBuilder();
			for (int i=0; i<bytes.Length; ++i) 
			{
				IV.Append(HexDigits[(bytes[i] & 0xff) >> 4]);
				IV.Append(HexDigits[bytes[i] & 0x0f]);
			}

			Headers.Add("Proc-Type", "4,ENCRYPTED");
			Headers.Add("DEK-Info", "DES-EDE3-CBC,"+IV);

			byte[] key=DeriveKey(password, "DES-EDE3-CBC", bytes, 24);
			TripleDES tDESalg=TripleDES.Create();
			int blocksize = tDESalg.BlockSize / 8;
			tDESalg.Key=key;
			tDESalg.IV=bytes;
			tDESalg.Padding=PaddingMode.None;
	      
			int padding = blocksize - keyData.Length %  blocksize;
			byte[] bytes2 = new byte[keyData.Length+padding];
			Array.Copy(keyData, bytes2, keyData.Length);
			for(int i=keyData.Length; i<bytes2.Length; ++i) bytes2[i] = (byte)padding;

			using (MemoryStream memstr = new MemoryStream()) 
			{
				using (CryptoStream cryptstr = new CryptoStream(memstr, tDESalg.CreateEncryptor(), 
									    CryptoStreamMode.Write)) 
				{
					cryptstr.Write(bytes2, 0, bytes2.Length);
					cryptstr.Close();
				}
				SetKeyBlob(memstr.ToArray());
				memstr.Close();
			}
		}
	}
}
