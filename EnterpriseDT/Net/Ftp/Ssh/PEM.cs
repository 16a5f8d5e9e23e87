using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh {

	/// <summary>
	/// <p>Base class for PEM formatted key files. Provides the derivation of
	/// the encryption key from a passphrase.</p>
	/// </summary>
	internal class PEM
	{
		// Types
		
		/// <summary>
		/// DSA
		/// </summary>
		internal const String DSA_PRIVATE_KEY = "DSA PRIVATE KEY";
		/// <summary>
		/// RSA
		/// </summary>
		internal const String RSA_PRIVATE_KEY = "RSA PRIVATE KEY";
		/// <summary>
		/// EC
		/// </summary>
		internal const String EC_PRIVATE_KEY = "EC PRIVATE KEY";
		/// <summary>
		/// OPENSSH
		/// </summary>
		internal const String OPENSSH_PRIVATE_KEY = "OPENSSH PRIVATE KEY";

		// Constants

		internal const String PEM_BOUNDARY = "-----";
		internal const String PEM_BEGIN = "-----BEGIN ";
		internal const String PEM_END = "-----END ";
		internal const String DEK_INFO = "DEK-Info";
		internal const String PROC_TYPE = "Proc-Type";
		internal const int MAX_LINE_LENGTH = 64;
		internal const int MD5_HASH_BYTES = 16;
		internal const String DES = "DES-EDE3-CBC";
		
		// Implementation
		protected String type;
		
		protected String passphrase;

		protected Dictionary<String, String> header;
		
		protected byte[] payload;
		
		protected byte[] decryptedPayload;
		
		public PEM()
		{
			header=new Dictionary<String, String>();
		}
		
		public String Type
		{
			get => type;
			set => type = value;
		}

		public byte[] Payload
		{
			get => payload;
			set => payload = value;
		}
		
		public byte[] DecryptedPayload
		{
			get => decryptedPayload;
		}

		protected byte[] GetKeyFromPassphrase(String passphrase, String algo, byte[] iv, int keySize)
		{	
			byte[] pass=Encoding.UTF8.GetBytes(passphrase);
			byte[] ret=new byte[keySize];
			int dataLength=(int)(keySize&0xFFFFFFF0);
			if((keySize&15)!=0)
				dataLength+=MD5_HASH_BYTES;
			byte[] data=new byte[dataLength];
			
			MD5CryptoServiceProvider md5=new MD5CryptoServiceProvider();
			CryptoStream cs=new CryptoStream(Stream.Null, md5, CryptoStreamMode.Write);
			byte[] tmp;
			for(int i=0;i+MD5_HASH_BYTES<=data.Length;)
			{
				cs.Write(pass, 0, pass.Length);
				cs.Write(iv, 0, iv.Length);
				cs.FlushFinalBlock();
				cs.Close();
				tmp=md5.Hash;
				
				Array.Copy(tmp, 0, data, i, tmp.Length);
				i+=tmp.Length;
				
				md5=new MD5CryptoServiceProvider();
				cs=new CryptoStream(Stream.Null, md5, CryptoStreamMode.Write);
				cs.Write(tmp, 0, tmp.Length);
				}
			
			Array.Copy(data, 0, ret, 0, ret.Length);
				
			if(algo==DES)
				SetParity(ret);
			
			return ret;
		}
		
		protected void SetParity(byte[] array)
		{
			int tmp;
			for(int i=0; i<array.Length; i++)
			{
				tmp=array[i];
				array[i]=(byte)((tmp&0xFE)|
					(((tmp>>1)^(tmp>>2)^(tmp>>3)^(tmp>>4)^(tmp>>5)^(tmp>>6)^(tmp>>7))&0x01));
			}
		}
		
		protected static readonly char[] HEX_CHARS = "0123456789ABCDEF".ToCharArray();
	}

	/// <summary>
	/// Reads a PEM formatted key file and, if a passphrase is given, decrypts
	/// its payload.
	/// </summary>
	internal class PEMReader:PEM
	{
		private static readonly Logger log=Logger.GetLogger("PEMReader");

		public PEMReader(byte[] formattedKey, String passphrase)
		{
			this.passphrase=passphrase;
			StreamReader reader=new StreamReader(new MemoryStream(formattedKey));
			payload=Read(reader);
			decryptedPayload=DecryptPayload(payload, passphrase);
		}

		public PEMReader(byte[] formattedKey)
		{
			StreamReader reader=new StreamReader(new MemoryStream(formattedKey));
			payload=Read(reader);
		}

		public void Decrypt(String passphrase)
		{
			decryptedPayload=DecryptPayload(payload, passphrase);
		}

		private byte[] Read(StreamReader reader)
		{
			String line;
			int lineNo=0;
			while((line=reader.ReadLine())!=null)
			{
				lineNo++;
				if(line.StartsWith(PEM_BOUNDARY) && line.EndsWith(PEM_BOUNDARY))
				{
					if(line.StartsWith(PEM_BEGIN))
					{
						type=line.Substring(PEM_BEGIN.Length, line.Length-PEM_BOUNDARY.Length-PEM_BEGIN.Length);
						break;
					}
					throw new IOException("Invalid PEM boundary at line "+lineNo+": "+line);
				}
			}

			while((line=reader.ReadLine())!=null)
			{
				lineNo++;
				int colon=line.IndexOf(':');
				if(colon==-1)
					break;
				String hdrName=line.Substring(0, colon).Trim();
				if(line.EndsWith("\\"))
				{
					StringBuilder value=new StringBuilder(line.Substring(colon+1, line.Length-1-(colon+1)).Trim());
					while((line=reader.ReadLine())!=null)
					{
						lineNo++;
						if(line.EndsWith("\\"))
							value.Append(" ").Append(line.Substring(0, line.Length-1).Trim());
						else
						{
							value.Append(" ").Append(line.Trim());
							break;
						}
					}
					header.Add(hdrName, value.ToString());
				}
				else
				{
					String hdrValue=line.Substring(colon+1).Trim();
					header.Add(hdrName, hdrValue);
				}
			}

			if(line==null)
				throw new IOException("The key format is invalid! OpenSSH formatted keys must begin with -----BEGIN RSA or -----BEGIN DSA");

			StringBuilder body=new StringBuilder(line);
			while((line=reader.ReadLine())!=null)
			{
				lineNo++;
				if(line.StartsWith(PEM_BOUNDARY) && line.EndsWith(PEM_BOUNDARY))
				{
					if(line.StartsWith(PEM_END+type))
						break;
					throw new IOException("Invalid PEM end boundary at line "+lineNo+": "+line);
				}
				body.Append(line);
			}
			return Base64.Decode(Encoding.ASCII.GetBytes(body.ToString()));
		}

		private byte[] DecryptPayload(byte[] payload, String passphrase)
		{
			if(header.ContainsKey(DEK_INFO))
			{
				String dekInfo=header[DEK_INFO];
				int comma=dekInfo.IndexOf(',');
				String keyAlgorithm=dekInfo.Substring(0, comma);
				log.Debug("keyAlgorithm="+keyAlgorithm);

				CipherAlgorithm alg=CipherAlgorithm.TripleDES;
				int keySize=24;
				if(DES==keyAlgorithm)
				{
					alg=CipherAlgorithm.TripleDES;
				}
				else if("AES-128-CBC"==keyAlgorithm)
				{
					alg=CipherAlgorithm.AES128;
					keySize=16;
				}
				else if("AES-192-CBC"==keyAlgorithm)
				{
					alg=CipherAlgorithm.AES192;
					keySize=24;
				}
				else if("AES-256-CBC"==keyAlgorithm)
				{
					alg=CipherAlgorithm.AES256;
					keySize=32;
				}
				else
					throw new SFTPException("Unsupported passphrase algorithm: "+keyAlgorithm);

				String hexIV=dekInfo.Substring(comma+1);
				byte[] iv=HexUtils.FromHex(hexIV);
				byte[] salt=iv;
				if(iv.Length>8)
				{
					salt=new byte[8];
					Array.Copy(iv, 0, salt, 0, 8);
				}

				byte[] key=GetKeyFromPassphrase(passphrase, keyAlgorithm, salt, keySize);
				Cipher cipher=CipherFactory.CreateCipher(alg, key, iv);
				byte[] decrypted=new byte[payload.Length];
				cipher.Decrypt(payload, 0, payload.Length, decrypted, 0);
				return GetUnpadded(decrypted);
			}
			else
				return payload;
		}

		private byte[] GetUnpadded(byte[] plain)
		{
			int padding=plain[plain.Length-1];
			byte[] unpadded=null;
			if(padding!=0)
			{
				int length=plain.Length-padding;
				unpadded=new byte[length];
				Array.Copy(plain, unpadded, length);
			}
			else
			{
				int length=GetUnpaddedLength(plain);
				unpadded=new byte[length];
				Array.Copy(plain, unpadded, length);
			}
			return unpadded;
		}

		private int GetUnpaddedLength(byte[] plain)
		{
			int zeros=0;
			for(int i=plain.Length-1; i>=0; i--)
			{
				if(plain[i]!=0)
					return plain.Length-zeros;
				zeros++;
			}
			return 0;
		}
	}

	/// <summary>
	/// Writes a PEM formatted key file, optionally encrypting the payload
	/// with a passphrase.
	/// </summary>
	internal class PEMWriter:PEM
	{
		public PEMWriter()
		{
		}
			
		public void Write(StreamWriter writer)
		{
			writer.Write(PEM_BEGIN+type+PEM_BOUNDARY);
			writer.Write("\n");
			if(header.Count>0)
			{
				foreach(String k in header.Keys)
				{
					String val=header[k];
					writer.Write(k+": ");
					if(k.Length+val.Length+2>MAX_LINE_LENGTH)
					{
						int offset=Math.Max((MAX_LINE_LENGTH-k.Length-2), 0);
						writer.WriteLine(val.Substring(0, offset)+"\\");
						while(offset<val.Length)
						{
							if(offset+MAX_LINE_LENGTH<val.Length)
								writer.WriteLine(val.Substring(offset, MAX_LINE_LENGTH)+"\\");
							else
								writer.WriteLine(val.Substring(offset));

							offset+=MAX_LINE_LENGTH;
						}
				
					}
					else
						writer.WriteLine(val);
				}
				writer.WriteLine();
			}

			String WriteString=Encoding.ASCII.GetString(Base64.Encode(payload));
			int startIndex=0;
			int length=WriteString.Length;
			while(length > MAX_LINE_LENGTH) {
				writer.Write(WriteString.Substring(startIndex, MAX_LINE_LENGTH));
 			   	writer.Write("\n");
 			   	startIndex+=MAX_LINE_LENGTH;
 			   	length-=MAX_LINE_LENGTH;
			}
			writer.Write(WriteString.Substring(startIndex));
			writer.Write("\n");
			writer.Write(PEM_END+type+PEM_BOUNDARY);
			writer.Write("\n");
		}
		
		/// <summary>
		/// Encrypt the payload for writing.
		/// </summary>
		/// <param name="payload">The payload to encrypt</param>
		/// <param name="passphrase">The passphrase to use for encryption</param>
		public void EncryptPayload(Byte[] payload, String passphrase)
		{	
			if(passphrase == null || passphrase.Length==0)
				Payload=payload;
			else
			{
				byte[] ivSalt=new byte[8];
				using(RandomNumberGenerator random=RandomNumberGenerator.Create())
				{
					random.GetBytes(ivSalt);
				}

				StringBuilder formattedIV=new StringBuilder();
				for(int i=0; i<ivSalt.Length; i++)
				{
					formattedIV.Append(HEX_CHARS[(ivSalt[i]&0xFF)>>4]);
			    	formattedIV.Append(HEX_CHARS[ivSalt[i]&0x0F]);
		    	}

				header.Add(PROC_TYPE, "4,ENCRYPTED");
				header.Add(DEK_INFO, DES+","+formattedIV);
				
				byte[] key=GetKeyFromPassphrase(passphrase, DES, ivSalt, 24);
				
				TripleDES des=TripleDES.Create();
				int blockSize=des.BlockSize/8;
				des.Key=key;
				des.IV=ivSalt;
				des.Padding=PaddingMode.None;
				
				int paddingLength=blockSize-(payload.Length%blockSize);
				byte[] paddedPayload=new byte[payload.Length+paddingLength];
				Array.Copy(payload, paddedPayload, payload.Length);
				for(int i=payload.Length; i<paddedPayload.Length; i++)
					paddedPayload[i]=(byte)paddingLength;


				using (MemoryStream ms=new MemoryStream()) {
					using(CryptoStream cs=new CryptoStream(ms, des.CreateEncryptor(),
						CryptoStreamMode.Write))
					{
						cs.Write(paddedPayload, 0, paddedPayload.Length);
						cs.Close();
					}
				
				Payload=ms.ToArray();
				ms.Close();
				}
			}
		}
	}
	
	internal struct PublicKeyData {
		public PublicKeyData(String algorithm, byte[] keyblob)
		{
			Algorithm = algorithm;
			KeyBlob = keyblob;
		}
		
		public String Algorithm {get;}

		public byte[] KeyBlob {get;}
	}

	/// <summary>
	/// <p>Abstract base class for the SSH private key formats. Provides common
	/// utility methods.</p>
	/// 
	/// <p>See http://cvs.sourceforge.net/viewcvs.py/putty/putty/ssh.c to see how
	/// puttygen generates the passphrase key.</p>
	/// </summary>
	internal abstract class PuTTYPrivateKeyFormat : IPrivateKeyFormat
	{
		private static readonly Logger log=Logger.GetLogger("PuTTYPrivateKeyFormat");

		public const String NAME = "PuTTY";

		protected const String  ENCRYPTION_HEADER = "Encryption";

		protected const String COMMENT_HEADER = "Comment";

		protected const String PRIVATE_LINES = "Private-Lines";

		protected const String MAC_HEADER = "Private-MAC";
		
		protected Dictionary<String, String> headers = new Dictionary<String, String>();

		protected bool isCipher=false;
		
		protected byte[] pubBlob;
		
		protected byte[] privBlob;
		
		public abstract EnterpriseDT.Net.Ssh.Tallelio.PKI.KeyPair GetKeyPair(byte[] formattedKey, String passphrase);
		
		protected abstract String GetFileHeader();
		
		internal EnterpriseDT.Net.Ssh.Tallelio.PKI.KeyPair ReadKeyPair(byte[] pubBlob, byte[] decryptedPrivBlob, String algName)
		{
			EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2DataReader pr0=new EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2DataReader(pubBlob);
			EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2DataReader r=new EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2DataReader(decryptedPrivBlob);
			if("ecdsa-sha2-nistp256" == algName || "ecdsa-sha2-nistp384" == algName || "ecdsa-sha2-nistp521" == algName)
			{
				EnterpriseDT.Net.Ssh.Tallelio.SSHC.PublicKeyAlgorithm alg=EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2Util.PublicKeyAlgorithmType(algName);
				EnterpriseDT.Net.Ssh.Tallelio.PKI.ECDSAPublicKey key=(EnterpriseDT.Net.Ssh.Tallelio.PKI.ECDSAPublicKey)(new PublicKeyFactory().GeneratePublicKey(pubBlob, null));
				byte[] priv=r.ReadString();
				Org.BouncyCastle.Math.BigInteger private1=new Org.BouncyCastle.Math.BigInteger(priv);
				
				return new EnterpriseDT.Net.Ssh.Tallelio.PKI.ECDSAKeyPair(key.PublicKeyParameters, alg, private1);
			}
			else if("ssh-dss"==algName)
			{
				// ALG-NAME
				String name=Encoding.ASCII.GetString(pr0.ReadString());
				// P
				BigInteger p=pr0.ReadMPInt();
				// Q
				BigInteger q=pr0.ReadMPInt();
				// G
				BigInteger g=pr0.ReadMPInt();
				// Public
				BigInteger publ=pr0.ReadMPInt();
				// X
				BigInteger x=r.ReadMPInt();
				
				return new EnterpriseDT.Net.Ssh.Tallelio.PKI.DSAKeyPair(p, g, q, publ, x);
			}
			else if("ssh-rsa"==algName)
			{
				// ALG-NAME
				String name=Encoding.ASCII.GetString(pr0.ReadString());
				// Public Exponenent
				BigInteger e=pr0.ReadMPInt();
				// Public Modulus
				BigInteger n=pr0.ReadMPInt();
				// Private Exponenent
				BigInteger d=r.ReadMPInt();
				// Private prime
				BigInteger p=r.ReadMPInt();
				BigInteger q=r.ReadMPInt();
				BigInteger u=r.ReadMPInt();
				return new EnterpriseDT.Net.Ssh.Tallelio.PKI.RSAKeyPair(e, d, n, u, q, p);
			}
			else
				throw new SFTPException("Unknown algorithm: "+ algName);
		}
		
		internal void Sha1KeyInternal(CryptoStream cs1, CryptoStream cs2, byte[] key)
		{
			byte[] temp=new byte[64];
			for(int i=0; i<temp.Length; i++)
				temp[i]=(byte)0x36;
			for(int i=0; i<key.Length; i++)
				temp[i]^=key[i];
			cs1.Write(temp, 0, temp.Length);
			for(int i=0; i<temp.Length; i++)
				temp[i]=(byte)0x5C;
			for(int i=0; i<key.Length; i++)
				temp[i]^=key[i];
			cs2.Write(temp, 0, temp.Length);
		}
		
		/// <summary>
		/// <p>This method reads the contents of the formatted file into the raw header,
		/// public and private byte representations which are used to decrypt the
		/// public and private keys.</p>
		/// 
		/// <p>The structure of the formatted file is something like.</p>
		/// 
		/// <pre>
		/// PuTTY-User-Key-File-2: <algorithm>
		/// Encryption: <encryption algorithm>
		/// Comment: <comment>
		/// Public-Lines: <number of lines in ascii public key>
		/// <ascii public key block>
		/// Private-Lines: <number of lines in encrypted ascii private key>
		/// <ascii encrypted private key block>
		/// Private-MAC: <64 hex digit MAC/checksum check>
		/// </pre>
		/// </summary>
		/// <param name="formattedKey">The formatted bytes of the private key</param>
		protected void GetKeyBlobs(byte[] formattedKey)
		{
			StreamReader reader = new StreamReader(new MemoryStream(formattedKey), Encoding.ASCII);
			try 
			{
				String line;
				while(true)
				{
					line=reader.ReadLine();
					if(line==null)
					{
						throw new SFTPException("Incorrect file format!");
					}
					else if(line.StartsWith(GetFileHeader()))
					{
						break;
					}
				}
				int colon;
				String fkey;
				String val;
				while(true)
				{
					colon=line.IndexOf(": ");
					if(colon > 0)
					{
						while(line.EndsWith("\\"))
						{
							line=line.Substring(0, (line.Length-1));
							String l=reader.ReadLine();
							if(l==null)
							{
								throw new SFTPException("Incorrect file format!");
							}
							line+=l;
						}
						
						fkey=line.Substring(0, colon);
						val=line.Substring(colon+2);
						headers[fkey]=val;
					}
					else
					{
						break;
					}
					line=reader.ReadLine();
					if(line==null)
					{
						throw new SFTPException("Incorrect file format!");
					}
				}
				bool avv2=false;
				StringBuilder sb=new StringBuilder();

				while(true)
				{
					sb.Append(line);
					line=reader.ReadLine();
					if(line==null)
					{
						throw new SFTPException("Invalid file format!");
					}
					else if(line.StartsWith(PRIVATE_LINES)
						|| line.StartsWith("Key-Derivation"))
					{
						colon=line.IndexOf(": ");
						fkey=line.Substring(0, colon);
						val=line.Substring(colon+2);
						headers[fkey]=val;
						if(fkey=="Key-Derivation") avv2=true;
						break;
					}
				}

				pubBlob=Base64.Decode(Encoding.ASCII.GetBytes(sb.ToString()));

				sb.Length=0;
				if(avv2)
				{
					while(true)
					{
						line=reader.ReadLine();
						if(line==null)
						{
							throw new SFTPException("Incorrect file format!");
						}
						colon=line.IndexOf(": ");
						if(colon > 0)
						{
							while(line.EndsWith("\\"))
							{
								line=line.Substring(0, (line.Length-1));
								String l=reader.ReadLine();
								if(l==null)
								{
									throw new SFTPException("Incorrect file format!");
								}
								line+=l;
							}
						
							fkey=line.Substring(0, colon);
							val=line.Substring(colon+2);
							headers[fkey]=val;
							if(fkey==PRIVATE_LINES)
								break;
						}
						else
						{
							break;
						}
					}
				}
				while(true)
				{
					line=reader.ReadLine();
					if(line==null)
					{
						throw new SFTPException("Invalid file format!");
					}
					else if(line.StartsWith(MAC_HEADER))
					{
						colon=line.IndexOf(": ");
						fkey=line.Substring(0, colon);
						val=line.Substring(colon+2);
						headers[fkey]=val;
						break;
					}
					else
					{
						sb.Append(line);
					}
				}
				privBlob=Base64.Decode(Encoding.ASCII.GetBytes(sb.ToString()));
				// Now check if we are using a cipher

				String cry=headers[ENCRYPTION_HEADER];
				if("aes256-cbc" == cry)
					isCipher=true;
			}
			catch (IOException e) {
				throw new SFTPException(e.Message);
			}
		}
	}

	/// <summary>
	/// Parses a puTTY formatted key file as generated by cygterm/PuTTy/The Bat! SSH client.
	/// Puttygen has two formats, #2/#3, which are described in the PuTTY
	/// source code in ssh.c and sshpubk.c.
	/// </summary>
	internal class PuTTYPrivateKeyFormat2:PuTTYPrivateKeyFormat
	{	
		private static readonly Logger log=Logger.GetLogger("PuTTYPrivateKeyFormat2");
		
		private const String FILE_HEADER="PuTTY-User-Key-File-2";
		
		public static bool IsFormatted(byte[] formattedKey)
		{			
			String src=Encoding.ASCII.GetString(formattedKey);
			if(src.IndexOf(FILE_HEADER)>=0)
				return true;
			else
				return false;
		}
		
		protected override String GetFileHeader()
		{
			return FILE_HEADER;
		}
		
		public override EnterpriseDT.Net.Ssh.Tallelio.PKI.KeyPair GetKeyPair(byte[] formattedKey, String passphrase)
		{
			log.Info("Unpacking puTTY formatted private key 2");
			GetKeyBlobs(formattedKey);
			
			if(isCipher && (passphrase == null || passphrase.Length == 0))
			{
				String err="A passphrase must be supplied";
				log.Error(err);
				throw new SFTPException(err);
			}

			byte[] decryptedPrivBlob=null;
			SHA1CryptoServiceProvider sha1=null;
			CryptoStream cs=null;
			byte[] temp;
			if(isCipher)
			{
				// Take the passphrase
				sha1=new SHA1CryptoServiceProvider();
				cs=new CryptoStream(Stream.Null, sha1, CryptoStreamMode.Write);
				
				temp=new byte[4];
				for(int i=0; i<4; i++)
					temp[i]=0x00;
				byte[] temp1=new byte[4];
				Array.Copy(temp, temp1, temp.Length);
				cs.Write(temp, 0, temp.Length);
				temp=Encoding.UTF8.GetBytes(passphrase);
				cs.Write(temp, 0, temp.Length);
				cs.FlushFinalBlock();
				cs.Close();
				
				byte[] key=sha1.Hash;
				sha1.Initialize();
				cs=new CryptoStream(Stream.Null, sha1, CryptoStreamMode.Write);
				temp=temp1;
				temp[temp.Length-1]=0x01;
				cs.Write(temp, 0, temp.Length);
				temp=Encoding.UTF8.GetBytes(passphrase);
				cs.Write(temp, 0, temp.Length);
				cs.FlushFinalBlock();
				cs.Close();
				byte[] key1=sha1.Hash;
				
				byte[] auxKey=new byte[32];
				using (MemoryStream ms=new MemoryStream()) {
					ms.Write(key, 0, key.Length);
					ms.Write(key1, 0, key1.Length);
					Array.Copy(ms.ToArray(), 0, auxKey, 0, 32);
				}

				byte[] iv=new byte[32];
				for(int i=0; i<iv.Length; i++)
					iv[i]=0x00;
				
				String name=headers[ENCRYPTION_HEADER];
				CipherAlgorithm alg = CipherFactory.SSH2NameToAlgorithm(name);
				Cipher c=CipherFactory.CreateCipher(alg, auxKey, iv);
				decryptedPrivBlob=new byte[privBlob.Length];
				c.Decrypt(privBlob, 0, privBlob.Length, decryptedPrivBlob, 0);
			}
			else
			{
				decryptedPrivBlob=privBlob;
			}
			
			// Read the algorithm name.
			String algName=headers[FILE_HEADER];
			String encName=headers[ENCRYPTION_HEADER];
			String comment=headers[COMMENT_HEADER];
			
			EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2DataWriter writer=new EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2DataWriter();
			writer.Write(algName);
			writer.Write(encName);
			writer.Write(comment);
			writer.WriteAsString(pubBlob);
			writer.WriteAsString(decryptedPrivBlob);
			
			byte[] data=writer.ToByteArray();
					
			// Calculate SHA-1 from the algName, encName, comment and pubkey blob.
			sha1=new SHA1CryptoServiceProvider();
			cs=new CryptoStream(Stream.Null, sha1, CryptoStreamMode.Write);
			temp=Encoding.ASCII.GetBytes("putty-private-key-file-mac-key");
			cs.Write(temp, 0, temp.Length);
			if(isCipher)
			{
				temp=Encoding.UTF8.GetBytes(passphrase);
				cs.Write(temp, 0, temp.Length);
			}
			cs.FlushFinalBlock();
			cs.Close();
			byte[] sha1Key=sha1.Hash;
			
			SHA1CryptoServiceProvider sha1_1=new SHA1CryptoServiceProvider();
			cs=new CryptoStream(Stream.Null, sha1_1, CryptoStreamMode.Write);
			SHA1CryptoServiceProvider sha1_2=new SHA1CryptoServiceProvider();
			CryptoStream cs1=new CryptoStream(Stream.Null, sha1_2, CryptoStreamMode.Write);
			Sha1KeyInternal(cs, cs1, sha1Key);
			cs.Write(data, 0, data.Length);
			cs.FlushFinalBlock();
			cs.Close();
			byte[] sha1Ret=sha1_1.Hash;
			cs1.Write(sha1Ret, 0, sha1Ret.Length);
			cs1.FlushFinalBlock();
			cs1.Close();
			byte[] hmac=sha1_2.Hash;
			
			String hexhmac=HexUtils.ToHex(hmac);
			
			String expectedMAC=headers[MAC_HEADER];
			if(hexhmac.ToUpper() != expectedMAC.ToUpper())
			{
				String error=isCipher?"Wrong passphrase":"MAC failed";
				log.Error("MAC mismatch: "+error);
				throw new SFTPException(error);
			}
			return ReadKeyPair(pubBlob, decryptedPrivBlob, algName);
		}
	}
	
	/// <summary>
	/// Parses a puTTY formatted key file as generated by cygterm/PuTTy/The Bat! SSH
	/// client. Puttygen has two formats, #2/#3, which are described in the PuTTY
	/// source code in ssh.c and sshpubk.c.
	/// </summary>
	internal class PuTTYPrivateKeyFormat3:PuTTYPrivateKeyFormat
	{
		private static readonly Logger log=Logger.GetLogger("PuTTYPrivateKeyFormat3");

		private const String FILE_HEADER="PuTTY-User-Key-File-3";
		
		internal const String KEY_DERIVATION="Key-Derivation";
		private const String ARGON2_MEMORY="Argon2-Memory";
		private const String ARGON2_PASSES="Argon2-Passes";
		private const String ARGON2_PARALLELISM="Argon2-Parallelism";
		private const String ARGON2_SALT="Argon2-Salt";
		private const String ARGON2D="Argon2d";
		private const String ARGON2I="Argon2i";
		private const String ARGON2ID="Argon2id";
		
		private const int AES_KEY_LEN=32;
		private const int CBC_IV_LEN=16;
		private const int HMAC_SHA_256_KEYLEN=32;
		private const int TAG_LEN=80;

		public static bool IsFormatted(byte[] formattedKey)
		{
			String src=Encoding.ASCII.GetString(formattedKey);
			if(src.IndexOf(FILE_HEADER)>=0)
				return true;
			else
				return false;
		}
		
		protected override String GetFileHeader()
		{
			return FILE_HEADER;
		}
		
		private Konscious.Security.Cryptography.Argon2 GetArgon2(string type, String passphrase)
		{
			byte[] passphraseBytes=Encoding.UTF8.GetBytes(passphrase);
			if(type==ARGON2D)
				return new Konscious.Security.Cryptography.Argon2d(passphraseBytes);
			else if(type==ARGON2I)
				return new Konscious.Security.Cryptography.Argon2i(passphraseBytes);
			else if(type==ARGON2ID)
				return new Konscious.Security.Cryptography.Argon2id(passphraseBytes);
			else
				throw new IOException("Uknown argon2 flavour "+type);
		}
		
		public override EnterpriseDT.Net.Ssh.Tallelio.PKI.KeyPair GetKeyPair(byte[] formattedKey, String passphrase)
		{
			log.Info("Unpacking puTTY formatted private key 3");
			GetKeyBlobs(formattedKey);
			
			if(isCipher && (passphrase == null || passphrase.Length == 0))
			{
				String err="A passphrase must be supplied";
				log.Error(err);
				throw new SFTPException(err);
			}

			
			byte[] decryptedPrivBlob=null;
			byte[] hmacKey=null;
			if(isCipher)
			{
				String kd=headers[KEY_DERIVATION];
				int memory=int.Parse(headers[ARGON2_MEMORY]);
				int passes=int.Parse(headers[ARGON2_PASSES]);
				int parallelism=int.Parse(headers[ARGON2_PARALLELISM]);
				String salt=headers[ARGON2_SALT];

				Konscious.Security.Cryptography.Argon2 a2=GetArgon2(kd, passphrase);
				a2.Iterations=passes;
				a2.MemorySize=memory;
				a2.Salt=HexUtils.FromHex(salt);
				a2.DegreeOfParallelism=parallelism;
				byte[] tag=a2.GetBytes(TAG_LEN);

				byte[] key=new byte[AES_KEY_LEN];
				Array.Copy(tag, 0, key, 0, key.Length);
				byte[] iv=new byte[CBC_IV_LEN];
				Array.Copy(tag, AES_KEY_LEN, iv, 0, iv.Length);
				hmacKey=new byte[HMAC_SHA_256_KEYLEN];
				Array.Copy(tag, AES_KEY_LEN+CBC_IV_LEN, hmacKey, 0, hmacKey.Length);
				
				String name=headers[ENCRYPTION_HEADER];
				CipherAlgorithm alg = CipherFactory.SSH2NameToAlgorithm(name);
				Cipher c=CipherFactory.CreateCipher(alg, key, iv);
				decryptedPrivBlob=new byte[privBlob.Length];
				c.Decrypt(privBlob, 0, privBlob.Length, decryptedPrivBlob, 0);
			}
			else
			{
				decryptedPrivBlob=privBlob;
				hmacKey=new byte[0];
			}
			
			// Read the algorithm name.
			String algName=headers[FILE_HEADER];
			String encName=headers[ENCRYPTION_HEADER];
			String comment=headers[COMMENT_HEADER];
			
			EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2DataWriter writer=new EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2DataWriter();
			writer.Write(algName);
			writer.Write(encName);
			writer.Write(comment);
			writer.WriteAsString(pubBlob);
			writer.WriteAsString(decryptedPrivBlob);
			
			byte[] data=writer.ToByteArray();
					
			// Calculate the hmac
			byte[] hmac=null;
			using(System.Security.Cryptography.HMACSHA256 hmac256=new System.Security.Cryptography.HMACSHA256(hmacKey))
			{
				hmac=hmac256.ComputeHash(data);
			}
			
			String hexhmac=HexUtils.ToHex(hmac);
			
			String expectedHMAC=headers[MAC_HEADER];
			if(hexhmac.ToUpper() != expectedHMAC.ToUpper())
			{
				String error=isCipher?"Wrong passphrase":"MAC failed";
				log.Error("MAC mismatch: "+error);
				throw new SFTPException(error);
			}
			return ReadKeyPair(pubBlob, decryptedPrivBlob, algName);
		}
	}
}
