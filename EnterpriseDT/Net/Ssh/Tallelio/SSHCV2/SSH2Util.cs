using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2
{
    /// <summary>
    /// Stateless name and identifier tables for SSH-2. Each name-to-value method has an inverse
    /// that must list the same pairs, so a new algorithm needs a case in both directions.
    /// </summary>
    internal class SSH2Util : SSHUtil
    {
        /// <summary>
        /// The wire name says "dss" while the enum member is DSA. Both refer to the same algorithm.
        /// </summary>
        public const string DSS_HOSTKEY_ALG_NAME = "ssh-dss";
        public const string RSA_HOSTKEY_ALG_NAME = "ssh-rsa";
        public const string ECDSA_256_HOSTKEY_ALG_NAME = "ecdsa-sha2-nistp256";
        public const string ECDSA_384_HOSTKEY_ALG_NAME = "ecdsa-sha2-nistp384";
        public const string ECDSA_521_HOSTKEY_ALG_NAME = "ecdsa-sha2-nistp521";

        /// <summary>
        /// RSA with SHA-256
        /// </summary>
        public const string RSA_256_HOSTKEY_ALG_NAME = "rsa-sha2-256";
        /// <summary>
        /// RSA with SHA-512
        /// </summary>
        public const string RSA_512_HOSTKEY_ALG_NAME = "rsa-sha2-512";
        /// <summary>
        /// Public key algorithm ssh-ed25519 - Edwards-Curve Digital Signature Algorithm
        /// </summary>
        public const string ED_25519_HOSTKEY_ALG_NAME = "ssh-ed25519";

        /// <summary>
        /// Converts a specified key exchange method to a String as represented in
        /// an SSH protocol packet.
        /// </summary>
        /// <param name="method">The method to convert.</param>
        /// <returns>A string representation of the algorithm as used in an SSH
        /// protocol packet.</returns>
        public static string KeyExchangeMethodName(KeyExchangeMethod method)
        {
            // Enum values with no case, including undefined integers cast to the enum, reach the
            // default and throw.
            switch (method)
            {
            case KeyExchangeMethod.DiffieHellmanGroup1Sha1:
                return "diffie-hellman-group1-sha1";
            case KeyExchangeMethod.DiffieHellmanGroup14Sha1:
                return "diffie-hellman-group14-sha1";
            case KeyExchangeMethod.DiffieHellmanGroupExchangeSha1:
                return "diffie-hellman-group-exchange-sha1";
            case KeyExchangeMethod.DiffieHellmanGroupExchangeSha256:
                return "diffie-hellman-group-exchange-sha256";
            case KeyExchangeMethod.DiffieHellmanGroup14Sha256:
                return "diffie-hellman-group14-sha256";
            case KeyExchangeMethod.DiffieHellmanGroup15Sha512:
                return "diffie-hellman-group15-sha512";
            case KeyExchangeMethod.DiffieHellmanGroup16Sha512:
                return "diffie-hellman-group16-sha512";
            case KeyExchangeMethod.DiffieHellmanGroup17Sha512:
                return "diffie-hellman-group17-sha512";
            case KeyExchangeMethod.DiffieHellmanGroup18Sha512:
                return "diffie-hellman-group18-sha512";
            case KeyExchangeMethod.ECDHsha2Nistp256:
                return "ecdh-sha2-nistp256";
            case KeyExchangeMethod.ECDHsha2Nistp384:
                return "ecdh-sha2-nistp384";
            case KeyExchangeMethod.ECDHsha2Nistp521:
                return "ecdh-sha2-nistp521";
            // The message uses the enum's ToString, which is the member name, or the number for an
            // undefined value.
            default:
                throw new SSHException("unknown key exchange method " + method.ToString());
            }
        }

        /// <summary>
        /// Converts a String representation of a key exchange method to a KeyExchangeMethod value
        /// </summary>
        /// <param name="method">The String representation of the key exchange method</param>
        /// <exception cref="SSHException">If the algorithm is not supported.</exception>
        public static KeyExchangeMethod KeyExchangeMethodType(string method)
        {
            // The match is exact and case-sensitive. A null or unlisted name falls through to the
            // exception.
            if(method == "diffie-hellman-group1-sha1")
                return KeyExchangeMethod.DiffieHellmanGroup1Sha1;
            if(method == "diffie-hellman-group14-sha1")
                return KeyExchangeMethod.DiffieHellmanGroup14Sha1;
            if(method == "diffie-hellman-group-exchange-sha1")
                return KeyExchangeMethod.DiffieHellmanGroupExchangeSha1;
            if(method == "diffie-hellman-group-exchange-sha256")
                return KeyExchangeMethod.DiffieHellmanGroupExchangeSha256;
            if(method == "diffie-hellman-group14-sha256")
                return KeyExchangeMethod.DiffieHellmanGroup14Sha256;
            if(method == "diffie-hellman-group15-sha512")
                return KeyExchangeMethod.DiffieHellmanGroup15Sha512;
            if(method == "diffie-hellman-group16-sha512")
                return KeyExchangeMethod.DiffieHellmanGroup16Sha512;
            if(method == "diffie-hellman-group17-sha512")
                return KeyExchangeMethod.DiffieHellmanGroup17Sha512;
            if(method == "diffie-hellman-group18-sha512")
                return KeyExchangeMethod.DiffieHellmanGroup18Sha512;
            if(method == "ecdh-sha2-nistp256")
                return KeyExchangeMethod.ECDHsha2Nistp256;
            if(method == "ecdh-sha2-nistp384")
                return KeyExchangeMethod.ECDHsha2Nistp384;
            if(method == "ecdh-sha2-nistp521")
                return KeyExchangeMethod.ECDHsha2Nistp521;

            // A null method joins as an empty string, so the message still builds.
            throw new SSHException("Unknown key exchange method " + method);
        }

        /// <summary>
        /// Converts a specified host key algorithm to a String as represented in
        /// an SSH protocol packet.
        /// </summary>
        /// <param name="algorithm">The algorithm to convert.</param>
        /// <returns>A string representation of the algorithm as used in an SSH
        /// protocol packet.</returns>
        public static string PublicKeyAlgorithmName(PublicKeyAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case PublicKeyAlgorithm.DSA:
                    return DSS_HOSTKEY_ALG_NAME;
                case PublicKeyAlgorithm.RSA:
                    return RSA_HOSTKEY_ALG_NAME;
                case PublicKeyAlgorithm.ECDSAsha2Nistp256:
                    return ECDSA_256_HOSTKEY_ALG_NAME;
                case PublicKeyAlgorithm.ECDSAsha2Nistp384:
                    return ECDSA_384_HOSTKEY_ALG_NAME;
                case PublicKeyAlgorithm.ECDSAsha2Nistp521:
                    return ECDSA_521_HOSTKEY_ALG_NAME;
                case PublicKeyAlgorithm.RSA_SHA2_256:
                    return RSA_256_HOSTKEY_ALG_NAME;
                case PublicKeyAlgorithm.RSA_SHA2_512:
                    return RSA_512_HOSTKEY_ALG_NAME;
                case PublicKeyAlgorithm.Ed25519:
                    return ED_25519_HOSTKEY_ALG_NAME;
                default:
                    throw new SSHException("unknown HostKeyAlgorithm " + algorithm.ToString());
            }
        }

        /// <summary>
        /// Converts a String representation of a host key algorithm to a HostKeyAlgorithm value
        /// </summary>
        /// <param name="algorithm">The String representation of the host key algorithm</param>
        /// <exception cref="SSHException">If the algorithm is not supported.</exception>
        public static PublicKeyAlgorithm PublicKeyAlgorithmType(string algorithm)
        {
            // Compares against the shared constants so the parse side cannot drift from
            // PublicKeyAlgorithmName.
            if(algorithm == DSS_HOSTKEY_ALG_NAME)
                return PublicKeyAlgorithm.DSA;
            if(algorithm == RSA_HOSTKEY_ALG_NAME)
                return PublicKeyAlgorithm.RSA;
            if(algorithm == ECDSA_256_HOSTKEY_ALG_NAME)
                return PublicKeyAlgorithm.ECDSAsha2Nistp256;
            if(algorithm == ECDSA_384_HOSTKEY_ALG_NAME)
                return PublicKeyAlgorithm.ECDSAsha2Nistp384;
            if(algorithm == ECDSA_521_HOSTKEY_ALG_NAME)
                return PublicKeyAlgorithm.ECDSAsha2Nistp521;
            if(algorithm == RSA_256_HOSTKEY_ALG_NAME)
                return PublicKeyAlgorithm.RSA_SHA2_256;
            if(algorithm == RSA_512_HOSTKEY_ALG_NAME)
                return PublicKeyAlgorithm.RSA_SHA2_512;
            if(algorithm == ED_25519_HOSTKEY_ALG_NAME)
                return PublicKeyAlgorithm.Ed25519;

            throw new SSHException("Unknown HostKeyAlgorithm " + algorithm);
        }

        /// <summary>
        /// Converts a specified elliptic curve objectid to a host key algorithm value
        /// </summary>
        /// <param name="id">The object id to convert.</param>
        /// <exception cref="SSHException">If the algorithm is not supported.</exception>
        public static PublicKeyAlgorithm GetAlgorithmFromOID(DerObjectIdentifier id)
        {
            // Only the three NIST prime curves are mapped. A null id throws a
            // NullReferenceException, not an SSHException.
            if (id.Equals(SecObjectIdentifiers.SecP256r1))
                return PublicKeyAlgorithm.ECDSAsha2Nistp256;
            if (id.Equals(SecObjectIdentifiers.SecP384r1))
                return PublicKeyAlgorithm.ECDSAsha2Nistp384;
            if (id.Equals(SecObjectIdentifiers.SecP521r1))
                return PublicKeyAlgorithm.ECDSAsha2Nistp521;

            throw new SSHException("Unknown algorithm objectid " + id.ToString());
        }

        /// <summary>
        /// Converts a specified host key algorithm to an elliptic curve objectid
        /// </summary>
        /// <param name="alg">The algorithm to convert.</param>
        /// <exception cref="SSHException">If the algorithm is not supported.</exception>
        public static DerObjectIdentifier GetOIDFromAlgorithm(PublicKeyAlgorithm alg)
        {
            // Inverse of GetAlgorithmFromOID. Non-ECDSA algorithms such as RSA or Ed25519 have no
            // curve and throw.
            if (alg == PublicKeyAlgorithm.ECDSAsha2Nistp256)
                return SecObjectIdentifiers.SecP256r1;
            if (alg == PublicKeyAlgorithm.ECDSAsha2Nistp384)
                return SecObjectIdentifiers.SecP384r1;
            if (alg == PublicKeyAlgorithm.ECDSAsha2Nistp521)
                return SecObjectIdentifiers.SecP521r1;

            throw new SSHException("Unknown algorithm  " + alg.ToString());
        }

        /// <summary>
        /// Converts a specified host key algorithm to an identifier
        /// </summary>
        /// <param name="alg">The algorithm to convert.</param>
        /// <exception cref="SSHException">If the algorithm is not supported.</exception>
        public static string GetIdentifierFromAlgorithm(PublicKeyAlgorithm alg)
        {
            // Each value is the curve suffix of the matching host-key name, e.g.
            // "ecdsa-sha2-nistp384" ends in "nistp384".
            if (alg == PublicKeyAlgorithm.ECDSAsha2Nistp256)
                return "nistp256";
            if (alg == PublicKeyAlgorithm.ECDSAsha2Nistp384)
                return "nistp384";
            if (alg == PublicKeyAlgorithm.ECDSAsha2Nistp521)
                return "nistp521";

            throw new SSHException("Unknown algorithm  " + alg.ToString());
        }

        /// <summary>
        /// Converts a specified public key algorithm to the name of the matching
        /// signature scheme.
        /// </summary>
        /// <param name="alg">The public key algorithm to convert.</param>
        /// <returns>The name of the signature scheme for the algorithm.</returns>
        public static string GetSignerFromAlgorithm(PublicKeyAlgorithm alg)
        {
            // The hash grows with the curve, and nistp521 pairs with SHA-512 because there is no
            // 521-bit hash.
            if (alg == PublicKeyAlgorithm.ECDSAsha2Nistp256)
                return "SHA-256withECDSA";
            if (alg == PublicKeyAlgorithm.ECDSAsha2Nistp384)
                return "SHA-384withECDSA";
            if (alg == PublicKeyAlgorithm.ECDSAsha2Nistp521)
                return "SHA-512withECDSA";
            // Plain "ssh-rsa" signs with SHA-1. The rsa-sha2 names share the same RSA key and
            // change only the hash.
            if (alg == PublicKeyAlgorithm.RSA)
                return "SHA-1withRSA";
            if (alg == PublicKeyAlgorithm.RSA_SHA2_256)
                return "SHA-256withRSA"; //RFC8332
            if (alg == PublicKeyAlgorithm.RSA_SHA2_512)
                return "SHA-512withRSA"; //RFC8332
            if (alg == PublicKeyAlgorithm.DSA)
                return "SHA-1withDSA";

            // Ed25519 has no entry here, so passing it throws like any unknown value.
            throw new SSHException("Unknown algorithm  " + alg.ToString());
        }

        /// <summary>
        /// Feeds all of data into the digest and returns the finished hash, e.g. 32 bytes for a
        /// SHA-256 digest. Any input already buffered in the digest is hashed along with data. A
        /// null data throws before the digest is touched.
        /// </summary>
        public static byte[] CalcHash(IDigest digest, byte[] data)
        {
            digest.BlockUpdate(data, 0, data.Length);
            // The buffer is sized from the digest itself, so any IDigest works without a fixed
            // length.
            byte[] outhash = new byte[digest.GetDigestSize()]; 
            // BouncyCastle's DoFinal resets the digest, so the same instance can be passed in
            // again for the next hash.
            digest.DoFinal(outhash, 0);
            return outhash;
        }
    }
}
