/*
 * Reads PuTTY version 3 private key files. ParseKeyFile fills the headers and the public and
 * private blobs; GetKeyPair then decrypts the private blob when needed, checks the file's
 * HMAC-SHA-256 MAC and builds the key pair. For encrypted keys, a single Argon2 run over the
 * passphrase yields the cipher key, the IV and the MAC key together, so a wrong passphrase shows
 * up as a MAC mismatch.
 */
using Konscious.Security.Cryptography;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using PuttyKeyBase;

namespace PuttyKeyFormat
{
    class PuttyPrivateKeyFormat3 : PuttyKeyBase2
    {
        static Logger log = Logger.GetLogger("PuTTYPrivateKeyFormat3");

        public static bool IsPuttyKey(byte[] bytes)
        {
            string str = Encoding.ASCII.GetString(bytes);
            // Any occurrence of the version 3 header name counts, wherever it sits in the file.
            if (str.IndexOf("PuTTY-User-Key-File-3") >= 0) return true;
            return false;
        }

        protected override string GetMagicHeader()
        {
            return "PuTTY-User-Key-File-3";
        }

        /**
         * Factory style method to produce the correct Argon2 flavour given the name.
         * 
         * The Argon2 constructor needs to be passed the password bytes, so a new instance
         * is created with the passphrase each time a key pair is requested.
         **/
        private Argon2 Argon2Flavour(string name, string passphrase)
        {
            // The passphrase is UTF-8 encoded, so non-ASCII characters are kept as written.
            byte[] passwordBytes = Encoding.UTF8.GetBytes(passphrase);
            // The name comes from the Key-Derivation header, and any other value throws an
            // IOException.
            switch (name)
            {
                case "Argon2d":
                    return new Argon2d(passwordBytes);
                case "Argon2i":
                    return new Argon2i(passwordBytes);
                case "Argon2id":
                    return new Argon2id(passwordBytes);
                default:
                    throw new System.IO.IOException("Uknown argon2 flavour " + name);
            }
        }

        public override KeyPair GetKeyPair(byte[] bytes, string passphrase)
        {
            log.Info("Unpacking puTTY formatted private key 3");
            ParseKeyFile(bytes);

            // For encrypted keys, a missing or empty passphrase is refused before any key
            // derivation runs.
            if (IsEncrypted && (passphrase == null || passphrase.Length == 0))
            {
                String descr = "A passphrase must be supplied";
                log.Error(descr);
                throw new SFTPException(descr);
            }

            byte[] enckey = null;
            byte[] key = null;

            if (IsEncrypted)
            {
                string algorithm = Headers["Key-Derivation"];
                int memory = int.Parse(Headers["Argon2-Memory"]);
                int passes = int.Parse(Headers["Argon2-Passes"]);
                int parallelism = int.Parse(Headers["Argon2-Parallelism"]);
                string salt = Headers["Argon2-Salt"];
                Argon2 argon2 = Argon2Flavour(algorithm, passphrase);
                argon2.Iterations = passes;
                argon2.MemorySize = memory;
                argon2.Salt = HandleFormatter.FromHex(salt);
                argon2.DegreeOfParallelism = parallelism;
                // The 80 derived bytes are split into 32 bytes of cipher key, 16 bytes of IV and,
                // from offset 48, 32 bytes of MAC key.
                byte[] keyiv = argon2.GetBytes(32 + 16 + 32);
                byte[] keyival = new byte[32];
                Array.Copy(keyiv, 0, keyival, 0, keyival.Length);
                byte[] ivval = new byte[16];
                Array.Copy(keyiv, 32, ivval, 0, ivval.Length);
                enckey = new byte[32];
                Array.Copy(keyiv, 48, enckey, 0, enckey.Length);
                string formatKey = Headers["Encryption"];
                CipherAlgorithm encAlgorithm = CipherFactory.SSH2NameToAlgorithm(formatKey);
                IBlockCipher cipher = CipherFactory.CreateCipher(encAlgorithm, keyival, ivval);
                key = new byte[PrivateBlob.Length];
                cipher.Decrypt(PrivateBlob, 0, PrivateBlob.Length, key, 0);
            }
            else
            {
                key = PrivateBlob;
                // Unencrypted files are still MAC-checked, using an HMAC keyed by an empty array.
                enckey = new byte[0];
            }

            // This header's value is the key algorithm name. Together with the encryption name,
            // the comment, the public blob and the decrypted private blob, it forms the MAC input
            // in this fixed order.
            string formatKey2 = Headers["PuTTY-User-Key-File-3"];
            string encAlgorithm2 = Headers["Encryption"];
            string comment = Headers["Comment"];
            PacketWriter writer = new PacketWriter();
            writer.Write(formatKey2);
            writer.Write(encAlgorithm2);
            writer.Write(comment);
            writer.WriteAsString(PublicBlob);
            writer.WriteAsString(key);
            byte[] macPayLoad = writer.ToByteArray();
            byte[] mac = null;
            using (HMACSHA256 hmac = new HMACSHA256(enckey))
            {
                mac = hmac.ComputeHash(macPayLoad);
            }


            string computedMac = HandleFormatter.ToHex(mac);
            string expectedMac = Headers["Private-MAC"];
            // The hex strings are compared without regard to case, so upper- or lower-case digits
            // in the file both match.
            if (computedMac.ToUpper() != expectedMac.ToUpper())
            {
                // For an encrypted key, the MAC key is derived from the passphrase, so a mismatch
                // is reported as a wrong passphrase.
                string descr = IsEncrypted ? "Wrong passphrase" : "MAC failed";
                log.Error("MAC mismatch: " + descr);
                throw new SFTPException(descr);
            }

            return BuildKeyPair(PublicBlob, key, formatKey2);
        }

    }
}
