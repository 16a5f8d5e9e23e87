using System;
using System.IO;
using System.Text;
using EnterpriseDT.Util.Debug;

using EnterpriseDT.Net.Ssh.Tallelio.PKI;


namespace EnterpriseDT.Net.Ftp.Ssh 
{
	/// <summary>
	/// Reads private keys in the OpenSSH, new OpenSSH, SSH.com and PuTTY formats.
	/// </summary>
	public class PrivateKeyFactory
	{
		private static readonly Logger Log = Logger.GetLogger("PrivateKeyFactory");

		/// <summary>
		/// Picks the reader by the key's content and hands it the whole byte array. Throws
		/// SFTPException when no format matches.
		/// </summary>
		public KeyPair GetKeyPair(byte[] formattedKey, string passphrase)
		{
			IPrivateKeyFormat keyFormat = GetKeyFormat(formattedKey);
			return keyFormat.GetKeyPair(formattedKey, passphrase);
		}

		/// <summary>
		/// Splits data holding several keys. Each key is every byte since the previous key, up to
		/// and including a line containing "-----END ".
		/// </summary>
		internal KeyPair[] GetKeyPairs(byte[] key, string passphrase)
		{
			System.Collections.Generic.List<KeyPair> keys = new System.Collections.Generic.List<KeyPair>();
			using (MemoryStream buffer = new MemoryStream())
			{
				using (MemoryStream bufferLine = new MemoryStream())
				{
					using (MemoryStream keyInput = new MemoryStream(key))
					{
						int read;
						while((read = keyInput.ReadByte()) >=0)
						{
							buffer.WriteByte((byte)read);
							// Only '\n' ends a line. A '\r' stays in the line text, which does not
							// affect the "-----END " test.
							if (read != PrivateKeyFactory.NewLine[0])
							{
								bufferLine.WriteByte((byte)read);
								continue;
							}
							string line = Encoding.ASCII.GetString(bufferLine.ToArray());
							bufferLine.SetLength(0);
							if (line.IndexOf("-----END ") >= 0)
							{
								// Got whole key!
								byte[] asingle = buffer.ToArray();
								buffer.SetLength(0);
								keys.Add(GetKeyPair(asingle, passphrase));
								continue;
							}
						}
						// Takes the last key when its END line has no trailing newline. Trailing
						// bytes with no END line are dropped.
						string lastLine = Encoding.ASCII.GetString(bufferLine.ToArray());
						if (lastLine.IndexOf("-----END ") >= 0)
							keys.Add(GetKeyPair(buffer.ToArray(), passphrase));
					}
				}
			}
			return keys.ToArray();
		}
				
		///<exception cref="SFTPException">
		///  Thrown if the format of the private key is not recognised.
		///</exception>
		public KeyPair GetKeyPair(string privateKeyFile, string passphrase)
		{			
			// The file is closed in finally even when parsing throws.
			FileStream fis = null;
			using (MemoryStream baos = new MemoryStream())
			{
				try
				{
					byte[] buf = new byte[1024];
					fis = new FileStream(privateKeyFile, FileMode.Open, FileAccess.Read);

					int i = 0;
					while ((i = fis.Read(buf, 0, buf.Length)) != 0)
					{
						baos.Write(buf, 0, i);
					}		
					return GetKeyPair(baos.ToArray(), passphrase);
				}
				finally
				{
					if (fis!=null)
						fis.Close();
					baos.Close();
				}                
			}
		}

		/// <summary>
		/// The first format whose test matches wins, so the order of these checks decides which
		/// reader is used. PuTTY version 3 is tested before version 2.
		/// </summary>
		private IPrivateKeyFormat GetKeyFormat(byte[] key)
		{
			if (OpenSSHPrivateKeyFormat.IsFormatted(key))
				return new OpenSSHPrivateKeyFormat();

			if (OpenSSHNewPrivateKeyFormat.IsFormatted(key))
				return new OpenSSHNewPrivateKeyFormat();

			if (SshComPrivateKeyFormat.IsFormatted(key))
				return new SshComPrivateKeyFormat();

			if (PuTTYPrivateKeyFormat3.IsFormatted(key))
				return new PuTTYPrivateKeyFormat3();

			if (PuTTYPrivateKeyFormat2.IsFormatted(key))
				return new PuTTYPrivateKeyFormat2();

			String message = "Failed to recognize key format. Supported formats are OpenSSH, New OpenSSH, SSH.com and PuTTY.";
			Log.Error( message );
			throw new SFTPException(message);                
		}



		/// <summary>
		/// The single byte tested for end of line in GetKeyPairs.
		/// </summary>
		private static readonly byte[] NewLine = Encoding.ASCII.GetBytes("\n");
	}
}
