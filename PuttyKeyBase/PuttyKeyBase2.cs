/*
 * Reads a PuTTY private key text file into a header map and two decoded blobs, then turns those
 * blobs into SSH key pair objects. ParseKeyFile has to run first. It fills Headers, PublicBlob,
 * PrivateBlob and IsEncrypted, which a subclass's GetKeyPair then reads to decrypt, verify the MAC
 * and call BuildKeyPair. WriteHmac prepares the padded inner and outer key blocks for an HMAC that
 * the caller finishes over two separate hash streams. The parsed state lives in instance fields
 * shared between these steps.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

namespace PuttyKeyBase
{
    /// <summary>
    /// Common functionality for PutTTY private key formats
    /// </summary>
    abstract internal class PuttyKeyBase2 : IKeyPairSource
    {
        private static readonly Logger log = Logger.GetLogger( "PuTTYPrivateKeyFormat" );
        /// <summary>
        /// Maps each "Name: Value" header to its value. Assignment overwrites, so a repeated name
        /// keeps the last value seen.
        /// </summary>
        protected Dictionary<string, string> Headers = new Dictionary<string, string>();
        protected byte[] PrivateBlob;
        protected byte[] PublicBlob;
        /// <summary>
        /// Becomes true only when the Encryption header is exactly "aes256-cbc".
        /// </summary>
        protected bool IsEncrypted = false;

        /// <summary>
        /// Load the private key
        /// </summary>
        /// <param name="content">contents of file</param>
        /// <param name="passphrase">passphrase if there is one</param>
        /// <returns>instance of private key</returns>
        /// <exception cref="SFTPException"></exception>
        public abstract KeyPair GetKeyPair( byte[] content, string passphrase );

        /// <summary>
        /// header
        /// </summary>
        protected abstract string GetMagicHeader();

        /// <summary>
        /// generate keypair for ssh from encoded key
        /// </summary>
        /// <param name="pub">publick key</param>
        /// <param name="prv">private key</param>
        /// <param name="type">type of keypair to be generated</param>
        /// <returns>keypair of specified type</returns>
        internal KeyPair BuildKeyPair (
            byte[] pub,
            byte[] prv,
            string type )
        {
            // Each reader consumes its blob from the front, so the order of Read calls below must
            // follow the field order inside each blob.
            SSH2DataReader pubReader = new SSH2DataReader( pub );
            SSH2DataReader priReader = new SSH2DataReader( prv );

            if ( "ecdsa-sha2-nistp256" == type ||
                "ecdsa-sha2-nistp384" == type ||
                "ecdsa-sha2-nistp521" == type )

            {
                PublicKeyAlgorithm algorithm =
                    KeyAlgorithms.GetAlgorithm( type );

                // The public key is built from the whole public blob. The reader above is not used
                // on this path, and only the private blob's first string, the scalar d, is read.
                PublicKeyInfo publicKeyInfo =
                    (PublicKeyInfo)new PublicKeyFactory().MakeKey( pub, null );

                byte[] d = priReader.ReadString();

                // The byte-array constructor reads d as a big-endian two's-complement number,
                // which matches the SSH mpint encoding: a leading zero byte keeps a value with a
                // high top bit positive.
                Org.BouncyCastle.Math.BigInteger dd =
                    new Org.BouncyCastle.Math.BigInteger( d );

                return new ECDSAKeyPair( publicKeyInfo.GetPublicKey(), algorithm , dd );
            }
            else if ( "ssh-ed25519" == type )
            {
                // Reading the leading algorithm name moves the reader past it to the raw public
                // point Q. The private blob's first string is the private key.
                string alg = System.Text.Encoding.ASCII.GetString( pubReader.ReadString() );

                byte[] Q = pubReader.ReadString();
                byte[] d = priReader.ReadString();

                Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters publicKey =
                    new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters( Q );
                // The second argument is the offset into d where the 32 key bytes start.
                Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters privateKey =
                    new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters( d, 0 );

                return new Ed25519KeyPair( publicKey, privateKey  );
            }
            else if ( "ssh-dss" == type )
            {
                string alg = Encoding.ASCII.GetString( pubReader.ReadString() );

                // The public blob stores p, q, g, y in that order and the private blob holds only
                // x. The constructor below takes its arguments in its own order (p, g, q, ...),
                // not in read order.
                BigInteger p = pubReader.ReadMPInt();
                BigInteger q = pubReader.ReadMPInt();
                BigInteger g = pubReader.ReadMPInt();
                BigInteger y = pubReader.ReadMPInt();
                BigInteger x = priReader.ReadMPInt();

                return new DSAKeyPair( p, g, q, y, x );
            }
            else if ( "ssh-rsa" == type )
            {
                string alg = Encoding.ASCII.GetString( pubReader.ReadString() );

                // The public blob stores e before n. The private blob stores d, p, q, then the
                // inverse of q. The constructor gets them in its own parameter order, with q
                // before p.
                BigInteger ee = pubReader.ReadMPInt();
                BigInteger n = pubReader.ReadMPInt();

                BigInteger d = priReader.ReadMPInt();
                BigInteger p = priReader.ReadMPInt();
                BigInteger q = priReader.ReadMPInt();
                BigInteger inverseQ = priReader.ReadMPInt();

                return new RSAKeyPair( ee, d, n, inverseQ, q, p );
            }

            // Any other type string, null included, ends here.
            throw new SFTPException( "Unknown algorithm: " + type );
        }

        /// <summary>
        /// construct MAC
        /// </summary>
        /// <param name="output">output stream</param>
        /// <param name="digest">outer digest stream</param>
        /// <param name="mackey">MAC key of at most 64 bytes</param>
        internal void WriteHmac (
            CryptoStream output,
            CryptoStream digest,
            byte[] mackey )
        {
            // HMAC with a 64-byte block. The inner pad (0x36 XOR key) goes to output and the outer
            // pad (0x5C XOR key) goes to digest. The caller must then write the message to output,
            // finish it, and write that inner hash to digest. With a 20-byte SHA-1 key, bytes 0–19
            // become key XOR pad and bytes 20–63 stay the bare pad byte. A key longer than 64
            // bytes runs past the buffer and throws.
            byte[] buf = new byte[ 64 ];
            for ( int i = 0; i < buf.Length; i++)
               buf[ i ] = (byte)0x36;
            for ( int i = 0; i < mackey.Length; i++ )
               buf[ i ] ^= mackey[ i ];
            output.Write( buf, 0, buf.Length );

            // The buffer is refilled before the second XOR, so the inner pad does not carry into
            // the outer one.
            for ( int i = 0; i < buf.Length; i++ )
                buf[ i ] = (byte)0x5C;
            for ( int i = 0; i < mackey.Length; i++ )
               buf[ i ] ^= mackey[ i ];
            digest.Write( buf, 0, buf.Length );
        }

        /// <summary>
        /// Parse file
        /// </summary>
        /// <param name="content">contents of the private key</param>
        protected void ParseKeyFile ( byte[] content )
        {
            // ReadLine strips CR and LF, so files with either line ending parse the same way.
            StreamReader sr = new StreamReader( new MemoryStream( content ), Encoding.ASCII );

            string line;
            string key;
            string value;
            StringBuilder sb = new StringBuilder();

            try
            {
                // locate the public key file type in the header
                do
                {
                    // Lines before the magic header are skipped. Reaching the end without finding
                    // it throws.
                    line = sr.ReadLine();
                    if ( line == null )
                    {
                        throw new SFTPException( "Incorrect file format!" );
                    }
                }
                while ( !line.StartsWith( GetMagicHeader() ) );

                // read options until we get to the public key
                int sep;
                // This loop starts with the magic header line itself, so it is stored too. For
                // example, "PuTTY-User-Key-File-2: ssh-rsa" gives Headers["PuTTY-User-Key-File-2"]
                // = "ssh-rsa", which later serves as the key type.
                for ( ; ;)
                {
                    sep = line.IndexOf( ": " );

                    // A line with no ": " (or one that starts with it) ends the header block. It
                    // stays in line as the first public key line, because base64 text never
                    // contains ": ".
                    if ( sep > 0 )
                    {
                        // A trailing backslash joins the next line: "Comment: ab\" followed by
                        // "cd" becomes "Comment: abcd". sep stays valid because the prefix is
                        // unchanged.
                        while ( line.EndsWith( "\\" ) )
                        {
                            line = line.Substring( 0, line.Length - 1 );
                            string l2 = sr.ReadLine();
                            if ( l2 == null )
                            {
                                throw new SFTPException( "Incorrect file format!" );
                            }
                            line += l2;
                        }

                        key = line.Substring( 0, sep );
                        value = line.Substring( sep + 2 );
                        Headers[ key ] = value;
                    }
                    else
                    {
                        break;
                    }

                    line = sr.ReadLine();
                    if ( line == null )
                    {
                        throw new SFTPException( "Incorrect file format!" );
                    }
                }

                // collect public key
                bool keyDerivationPresent = false;
                // The current line is appended before the next one is read, so the line that ended
                // the header loop is kept. Collection stops at Private-Lines or Key-Derivation;
                // the Public-Lines count is not used.
                for ( ; ;)
                {
                    sb.Append( line );

                    //goto next line...
                    line = sr.ReadLine();
                    if ( line == null )
                    {
                        throw new SFTPException( "Invalid file format!" );
                    }

                    //found end of public key section?
                    if ( line.StartsWith( "Private-Lines" ) ||
                        line.StartsWith( "Key-Derivation" ) )
                    {
                        // A line with one of these prefixes but no ": " makes Substring throw
                        // ArgumentOutOfRangeException, which the IOException handler below does
                        // not catch.
                        sep = line.IndexOf( ": " );
                        key = line.Substring( 0, sep );
                        value = line.Substring( sep + 2 );
                        Headers[ key ] = value;

                        // Remember if we had a "KeyDerivation" field since this
                        // indicates that we have to read the private key options
                        // after it
                        if ( key == "Key-Derivation" )
                            keyDerivationPresent = true;

                        break;
                    }
                }

                // decode public key
                PublicBlob = Base64Codec.Decode(
                    Encoding.ASCII.GetBytes(
                    sb.ToString() ) );

                // clear builder for private key
                sb.Length = 0;

                // read private key options
                if ( keyDerivationPresent )
                {
                    // When Key-Derivation was seen, more headers come before Private-Lines and are
                    // read with the same continuation rule. If a non-header line ends this loop
                    // instead, it is not added to the private data, because the next loop reads a
                    // fresh line first.
                    for ( ; ;)
                    {
                        line = sr.ReadLine();

                        // found eof we broke...
                        if ( line == null )
                        {
                            throw new SFTPException( "Incorrect file format!" );
                        }

                        sep = line.IndexOf( ": " );
                        if ( sep > 0 )
                        {
                            // read to start of value
                            while ( line.EndsWith( "\\" ) )
                            {
                                line = line.Substring( 0, line.Length - 1 );
                                string l2 = sr.ReadLine();
                                if ( l2 == null )
                                {
                                    throw new SFTPException( "Incorrect file format!" );
                                }
                                line += l2;
                            }

                            key = line.Substring( 0, sep );
                            value = line.Substring( sep + 2 );
                            Headers[ key ] = value;

                            // leave loop to read private key
                            if ( key == "Private-Lines" )
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    } // for
                }

                // read private key and mac
                for ( ; ;)
                {
                    // Without Key-Derivation, the Private-Lines header was already taken at the
                    // end of the public section, so the first line read here is private key data.
                    // Every line up to Private-MAC is appended.
                    line = sr.ReadLine();

                    if ( line == null )
                    {
                        throw new SFTPException( "Invalid file format!" );
                    }

                    // start of data to be authenticated, finish...
                    if ( line.StartsWith( "Private-MAC" ) )
                    {
                        sep = line.IndexOf( ": " );
                        key = line.Substring( 0, sep );
                        value = line.Substring( sep + 2 );
                        Headers[ key ] = value;

                        break;
                    }

                    //build private section...
                    sb.Append( line );
                } // for

                // decode private key
                PrivateBlob = Base64Codec.Decode(
                    Encoding.ASCII.GetBytes(
                    sb.ToString() ) );

                // determine if we have to use encryption for the private key
                // we're using AES 256 for encryption
                string cipher = Headers[ "Encryption" ];
                // A missing Encryption header makes the lookup above throw KeyNotFoundException.
                // Any value other than "aes256-cbc", such as "none", leaves IsEncrypted false.
                if ( "aes256-cbc" == cipher )
                    IsEncrypted = true;
            }
            catch ( IOException ioe )
            {
                // Reader I/O errors come back as SFTPException carrying only the message.
                // SFTPExceptions thrown inside the try pass through unchanged.
                throw new SFTPException( ioe.Message );
            }
        }

        /// <summary>
        /// Protected, so instances come only from subclasses that supply GetMagicHeader and
        /// GetKeyPair.
        /// </summary>
        protected PuttyKeyBase2()
        {
        }
    } // class PuttyKeyBase2
} // namespace
