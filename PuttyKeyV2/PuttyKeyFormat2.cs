using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using PuttyKeyBase;

namespace PuttyKeyV2
{
	/// <summary>
	/// Parse version 2 PuTTY private key format
	/// </summary>
	internal class PuttyKeyFormat2: PuttyKeyBase2
	{
		private static readonly Logger log = Logger.GetLogger( "PuTTYPrivateKeyFormat2" );

		/// <summary>
		/// Check whether the file is of this private key format
		/// </summary>
		/// <param name="content">contents of file</param>
		/// <returns>true if match</returns>
		public static bool isMatchingFormat( byte[] content )
		{
			// convert to string
			string s = Encoding.ASCII.GetString( content );

			// check file header
			if ( 0 > s.IndexOf( "PuTTY-User-Key-File-2" ) )
				return false;
			return true;
		}

		/// <summary>
		/// header
		/// </summary>
		protected override string GetMagicHeader()
		{
			return "PuTTY-User-Key-File-2";
		}

		/// <summary>
		/// Load the private key
		/// </summary>
		/// <param name="content">contents of the private key</param>
		/// <param name="passphrase">passphrase if there is one</param>
		/// <returns>instance of private key</returns>
		/// <exception cref="SFTPException"></exception>
		public override KeyPair GetKeyPair( byte[] content, string passphrase )
		{
			log.Info( "Unpacking puTTY formatted private key 2" );
			// get file contents
			ParseKeyFile( content );

			// check that we're set to do crypto stuff if we need it
			if ( IsEncrypted && ( null == passphrase || 0 == passphrase.Length ) )
			{
				// An empty passphrase is refused as well as null, since the encrypted key cannot
				// be derived without one.
				string err = "A passphrase must be supplied";

				log.Error( err );
				throw new SFTPException( err );
			}

			// Create private key object hash...
			byte[] privatekey = null;
			SHA1CryptoServiceProvider digest = null;
			CryptoStream digstream = null;
			if ( IsEncrypted )
			{
				// construct encryption key...
				digest = new SHA1CryptoServiceProvider();
				digstream = new CryptoStream( Stream.Null, digest, CryptoStreamMode.Write );

				// The cipher key is SHA-1(counter || passphrase) for counters 0 and 1 as 4-byte
				// big-endian, concatenated: 20 + 20 bytes, cut to the first 32.
				byte[] ipad = new byte[ 4 ];
				for ( int i = 0; i < 4; i++ )
				{
					ipad[ i ] = 0;
				}
				byte[] seq = new byte[ 4 ];
				Array.Copy( ipad, seq, ipad.Length );

				// construct 256 bit encryption key...
				digstream.Write( ipad, 0, ipad.Length );
				ipad = Encoding.ASCII.GetBytes( passphrase );
				digstream.Write( ipad, 0, ipad.Length );
				digstream.FlushFinalBlock();
				digstream.Close();

				// get the first half bytes for the key
				byte[] part = digest.Hash;

				// Initialize resets the same SHA-1 object so the second hash starts fresh.
				digest.Initialize();
				digstream = new CryptoStream( Stream.Null, digest, CryptoStreamMode.Write );

				// construct 256 bit encryption key...
					// sequence has to be in network byte order...
				seq[ seq.Length - 1 ] = 1;

				digstream.Write( seq, 0, seq.Length );
				ipad = Encoding.ASCII.GetBytes( passphrase );
				digstream.Write( ipad, 0, ipad.Length );
				digstream.FlushFinalBlock();
				digstream.Close();

				byte[] part2 = digest.Hash;

				byte[] partall = new byte[ 32 ];
					// Append secrets
				using ( MemoryStream ms = new MemoryStream() )
				{
					ms.Write( part, 0, part.Length );
					ms.Write( part2, 0, part2.Length );
					Array.Copy( ms.ToArray(), 0, partall, 0, 32 );
				}

				// The IV is all zero; only as many bytes as the cipher's block size are expected
				// to be used.
				byte[] iv = new byte[ 32 ];
				for ( int i = 0; i < iv.Length; i++ )
				{
					iv[ i ] = 0;
				}

				// now decrypt private key with key created from passphrase...
				string cipherMethod = Headers[ "Encryption" ];
				CipherAlgorithm al = CipherFactory.GetID( cipherMethod );
				IBlockCipher cipher = CipherFactory.InitializeCipher( al, partall, iv );
				// Decryption keeps the blob length, so the blob must be a whole number of cipher
				// blocks.
				privatekey = new byte[ PrivateBlob.Length ];
				cipher.Decrypt( PrivateBlob, 0, PrivateBlob.Length, privatekey, 0 );
			}
			else
			{
				privatekey = PrivateBlob;
			}
			// now we should have a decrypted private key...

			string pub = Headers[ "PuTTY-User-Key-File-2" ];
			string enc = Headers[ "Encryption" ];
			string comment = Headers[ "Comment" ];

			// calculate MAC...
			// construct data...
			PacketWriter builder = new PacketWriter();
			// MAC input is, in order, the key type, encryption name, comment, public blob and
			// decrypted private blob, each written by PacketWriter; any change in order breaks
			// matching.
			builder.AddToPacket( pub );
			builder.AddToPacket( enc );
			builder.AddToPacket( comment );
			builder.AddBytesToPacket( PublicBlob );
			builder.AddBytesToPacket( privatekey );

			byte[] macdata = builder.GetDataAndReset();

			// construct MAC key
			digest = new SHA1CryptoServiceProvider();

			// MAC key is SHA-1 of the fixed label followed by the passphrase, the passphrase only
			// when encrypted.
			digstream = new CryptoStream( Stream.Null, digest, CryptoStreamMode.Write );

			byte[] macKeyBytes = Encoding.ASCII.GetBytes( "putty-private-key-file-mac-key" );
            digstream.Write( macKeyBytes, 0, macKeyBytes.Length );

			// add passphrase if there is one
			if ( IsEncrypted )
			{
				macKeyBytes = Encoding.ASCII.GetBytes( passphrase );
				digstream.Write( macKeyBytes, 0, macKeyBytes.Length );
			}
			digstream.FlushFinalBlock();
			digstream.Close();

			byte[] macKey = digest.Hash;

			// make secret HMAC envelope..................
			SHA1CryptoServiceProvider midle = new SHA1CryptoServiceProvider();
			CryptoStream osmidle = new CryptoStream( Stream.Null, midle, CryptoStreamMode.Write );

			SHA1CryptoServiceProvider outer = new SHA1CryptoServiceProvider();
			CryptoStream osouter = new CryptoStream( Stream.Null, outer, CryptoStreamMode.Write );

			// Standard HMAC-SHA1: inner hash over (key XOR 0x36 pad, data), outer hash over (key
			// XOR 0x5C pad, inner hash).
			WriteHmac( osmidle, osouter, macKey );

			osmidle.Write( macdata, 0, macdata.Length );

			osmidle.FlushFinalBlock();
			osmidle.Close();

			byte[] out1 = midle.Hash;

			osouter.Write( out1, 0, out1.Length );

			osouter.FlushFinalBlock();
			osouter.Close();

			byte[] out2 = outer.Hash;

			// end make secret ...................
			string macHex = HandleFormatter.GetHexString( out2 );

			string mac = Headers[ "Private-MAC" ];

			// Hex is compared ignoring case; for an encrypted file a mismatch is reported as a
			// wrong passphrase, because a wrong key gives a wrong decryption and MAC.
			if ( ( mac.ToUpper() != macHex.ToUpper() ) )
			{
				string err = IsEncrypted ? "Wrong passphrase" : "MAC failed";

				log.Error( "MAC mismatch: " + err );
				throw new SFTPException( err );
			}

			// make keypair
			return BuildKeyPair( PublicBlob, privatekey, pub );
		}

		public PuttyKeyFormat2()
		{
		}
	}
}
