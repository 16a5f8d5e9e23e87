/*
 * Wraps one X509Certificate2 and gives the SSL layer accessors, loading, export and identity
 * comparison for it. Static factories load the certificate from files, byte arrays or PEM text,
 * marking keys exportable unless a caller asks otherwise. LoadPemPrivateKey replaces the held
 * certificate with a copy that carries an RSA key read from a PEM file. GetChainValidator lazily
 * creates and caches one CertificateVerifier bound to this wrapper, and Equals treats two wrappers
 * as the same certificate when serial number and issuer agree.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Mentalis.Security.Ssl;
using EnterpriseDT.Mentalis.Security.Tools;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CertificateWrappers {
    internal class ConnectionCallbacks : ICloneable, IDisposable
    {
        /// <summary>
        /// The wrapped certificate; LoadPemPrivateKey swaps in a new instance, and Dispose disposes
        /// whichever instance is current.
        /// </summary>
        X509Certificate2 certificate;
        /// <summary>
        /// Verifier cached on the first GetChainValidator call. It is not reset when the
        /// certificate is replaced, but its status checks read the current raw data each time.
        /// </summary>
        CertificateValidation.CertificateVerifier chainValidator;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        CertVerifyHandler verifyHandler;
        Logger log = Logger.GetLogger("Certificate");
        /// <summary>
        /// With copy true, the new instance is rebuilt from the raw DER bytes, so it holds only the
        /// public certificate and no private key. With copy false, the caller's instance is shared,
        /// and disposing either side affects both.
        /// </summary>
        public ConnectionCallbacks(X509Certificate2 cert, bool copy)
        {
            certificate = copy ? new X509Certificate2(cert.RawData, (string)null,
                                                            X509KeyStorageFlags.Exportable) : cert;
        }
        public ConnectionCallbacks(IntPtr handle, bool copy) : this(new X509Certificate2(handle), copy) { }
        /// <summary>
        /// Loads a certificate file without a password, marking any key exportable; the loaded
        /// instance is wrapped without a further copy.
        /// </summary>
        internal static ConnectionCallbacks FromFile(string fileName)
        {
            X509Certificate2 cert = new X509Certificate2(fileName, (string)null,
                                                              X509KeyStorageFlags.Exportable);
            return new ConnectionCallbacks(cert, false);
        }
        internal static ConnectionCallbacks FromBytes(byte[] data)
        {
            X509Certificate2 cert;

            cert = new X509Certificate2(data, (string)null,
                                                              X509KeyStorageFlags.Exportable);

            return new ConnectionCallbacks(cert, false);
        }
        /// <summary>
        /// Reads the whole file as text and passes its ASCII bytes to the certificate constructor,
        /// which must be able to parse that encoding.
        /// </summary>
        internal static ConnectionCallbacks FromPemFile(string pemFile)
        {
            string pemText = File.ReadAllText(pemFile);
            X509Certificate2 cert =
                new X509Certificate2(Encoding.ASCII.GetBytes(pemText), (string)null,
                                     X509KeyStorageFlags.Exportable);

            return new ConnectionCallbacks(cert, false);
        }
        internal static ConnectionCallbacks FromFileWithPassword(string fileName, string password)

        {
            X509Certificate2 cert = new X509Certificate2(fileName, password,
                                                              X509KeyStorageFlags.Exportable);
            return new ConnectionCallbacks(cert, false);
        }
        /// <summary>
        /// With exportable false, DefaultKeySet is used, so the loaded key is not marked
        /// exportable.
        /// </summary>
        internal static ConnectionCallbacks FromFileWithPasswordAndFlags(string fileName, string password, bool exportable)
        {
            X509KeyStorageFlags flags = exportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet;
            X509Certificate2 cert = new X509Certificate2(fileName, password, flags);
            return new ConnectionCallbacks(cert, false);
        }
        internal static ConnectionCallbacks FromBytesWithPasswordAndFlags(byte[] data, string password, bool exportable)
        {
            X509KeyStorageFlags flags = exportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet;
            X509Certificate2 cert = new X509Certificate2(data, password, flags);
            return new ConnectionCallbacks(cert, false);
        }
        /// <summary>
        /// Hands the password to the PEM reader for encrypted keys; a null password yields a null
        /// array.
        /// </summary>
        private class PasswordFinder : IPasswordFinder
        {
            readonly string password;
            public PasswordFinder(string password) { this.password = password; }
            public char[] GetPassword() { return password?.ToCharArray(); }
        }
        internal void LoadPrivateKey(string keyFile, string password)
        {
            LoadPemPrivateKey(keyFile, password, false);
        }
        /// <summary>
        /// Reads a PEM key pair and requires an RSA private key with CRT parameters. It imports the
        /// key into a new machine-store CSP container with a random GUID name, then attaches it to
        /// a fresh copy of the certificate built from its raw bytes. A PEM object that is not a key
        /// pair fails the cast with InvalidCastException.
        /// </summary>
        internal void LoadPemPrivateKey(string keyFile, string password, bool option)
        {
            using (StreamReader reader = File.OpenText(keyFile))
            {
                PemReader pemReader = new PemReader(reader, new PasswordFinder(password));
                AsymmetricCipherKeyPair keyPair = (AsymmetricCipherKeyPair)pemReader.ReadObject();
                if (!(keyPair.Private is RsaPrivateCrtKeyParameters))
                    throw new Exception("Private key must be an RSA key");

                RSAParameters rsaParameters = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)keyPair.Private);

                CspParameters cspParameters = new CspParameters
                {
                    KeyContainerName = Guid.NewGuid().ToString(),
                    Flags = CspProviderFlags.UseMachineKeyStore
                };

                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParameters);
                rsa.ImportParameters(rsaParameters);

                X509Certificate2 cert =
                new X509Certificate2(certificate.RawData, (string)null,
                                         X509KeyStorageFlags.PersistKeySet |
                                         X509KeyStorageFlags.Exportable);

                cert.PrivateKey = rsa;
                certificate = cert;

                // The held certificate has already been replaced when this check throws.
                if (!certificate.HasPrivateKey)
                    throw new Exception("Private key was not successfully associated with the certificate");
            }
        }
        /// <summary>
        /// The first call constructs the verifier, whose constructor immediately builds a chain
        /// with online revocation checking.
        /// </summary>
        public CertificateValidation.CertificateVerifier GetChainValidator()
        {
            if (chainValidator == null)
                chainValidator = new CertificateValidation.CertificateVerifier(this);

            return chainValidator;
        }
        public X509DistinguishedName GetSubjectName()
        {
            return new X509DistinguishedName(certificate.SubjectName.Name);
        }
        public DateTime GetNotBefore()
        {
            return certificate.NotBefore;
        }
        public DateTime GetNotAfter()
        {
            return certificate.NotAfter;
        }
        public string GetIssuer()
        {
            return certificate.Issuer;
        }
        public string GetSignatureAlgorithm()
        {
            return certificate.SignatureAlgorithm.FriendlyName;
        }
        /// <summary>
        /// Returns the encoded algorithm parameters of the public key, not the key itself.
        /// </summary>
        public byte[] GetPublicKeyParameters()
        {
            return certificate.PublicKey.EncodedParameters.RawData;
        }
        public string GetPublicKeyParametersBase64()
        {
            return Convert.ToBase64String(GetPublicKeyParameters());
        }
        public string GetSubject()
        {
            return certificate.Subject;
        }
        public byte[] GetSerialNumberBytes()
        {
            return certificate.GetSerialNumber();
        }
        public string GetSerialNumber()
        {
            return certificate.SerialNumber;
        }
        public RSA GetRsaPrivateKey()
        {
            return certificate.GetRSAPrivateKey();
        }
        internal bool HasPrivateKey()
        {
            return certificate.HasPrivateKey;
        }
        /// <summary>
        /// Identity is serial number plus issuer string, compared exactly, and the runtime types
        /// must match. CertificateVerifier uses this comparison to find a configured certificate
        /// among the chain elements.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            ConnectionCallbacks other = (ConnectionCallbacks)obj;
            if (GetSerialNumber() == other.GetSerialNumber() && GetIssuer() == other.GetIssuer())
                return true;

            return false;
        }
        public RSA GetRsaPublicKey()
        {
            return certificate.GetRSAPublicKey();
        }
        public CertVerifyHandler GetVerifyHandler() => verifyHandler;

        internal void SetVerifyHandler(CertVerifyHandler value) =>
            verifyHandler = value;

        public string ExportBase64Certificate()
        {
            return Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
        }
        /// <summary>
        /// Wraps a new X509Certificate2 created from the held one; the verify handler and cached
        /// verifier are not carried over.
        /// </summary>
        public object Clone()
        {
            return new ConnectionCallbacks(new X509Certificate2(certificate), false);
        }
        /// <summary>
        /// Disposes only the certificate; the cached verifier's chain is released separately
        /// through ReleaseChain.
        /// </summary>
        public void Dispose()
        {
            certificate?.Dispose();
        }

        internal void SaveToFile(string fileName)
        {
            File.WriteAllBytes(fileName, certificate.Export(X509ContentType.Cert));
        }

        /// <summary>
        /// Writes the DER bytes as base64, broken into 76-character lines, between the PEM
        /// certificate markers.
        /// </summary>
        internal byte[] ExportPem()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            builder.AppendLine(Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END CERTIFICATE-----");
            return Encoding.ASCII.GetBytes(builder.ToString());
        }
        /// <summary>
        /// includePrivateKey selects a password-protected PKCS#12 export; otherwise only the
        /// certificate is exported.
        /// </summary>
        internal void SaveToFileWithPassword(string fileName, string password, bool includePrivateKey, bool option)
        {
            X509ContentType contentType = includePrivateKey ? X509ContentType.Pkcs12 : X509ContentType.Cert;
            byte[] data = certificate.Export(contentType, password);
            File.WriteAllBytes(fileName, data);
        }

        /// <summary>
        /// Returns the held instance itself, so callers share it and must not dispose it while this
        /// wrapper is in use.
        /// </summary>
        internal X509Certificate2 GetX509Certificate()
        {
            return certificate;
        }
        internal byte[] ExportWithPassword(string password, bool includePrivateKey, bool option)
        {
            X509ContentType contentType = includePrivateKey ? X509ContentType.Pkcs12 : X509ContentType.Cert;
            return certificate.Export(contentType, password);
        }

        /// <summary>
        /// DER encoding of the certificate; CertificateVerifier rebuilds a fresh instance from it
        /// for each check.
        /// </summary>
        internal byte[] GetRawData()
        {
            return certificate.RawData;
        }
    }
}
