/*
 * Adapts the BouncyCastle TLS server to a socket controller, taking versions, cipher suites, the
 * server certificate, session caching and client-certificate policy from the controller's security
 * options. The TLS protocol object calls these overrides during a handshake. It asks for versions
 * and suites, then credentials picked by the negotiated key exchange, then an optional certificate
 * request, then hands over the client's certificate for checking. On completion, TLS 1.2 and
 * earlier sessions are cached by remote IP address, and the handshakeComplete flag marks any later
 * TLS 1.3 certificate request as post-handshake. Close-notify alerts are passed back to the
 * controller.
 */
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using EnterpriseDT.Mentalis.Security.Certificates;
using EnterpriseDT.Util.Debug;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Certificate = Org.BouncyCastle.Tls.Certificate;
using SslCertificate = EnterpriseDT.Mentalis.Security.Certificates.Certificate;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;

namespace EnterpriseDT.Mentalis.Security.Ssl.Shared
{
	/// <summary>
	/// TLS server with support for mutual authentication using certificates.
	/// </summary>
    internal class NorremexTlsServer : AbstractTlsServer
    {
        private static Logger log = Logger.GetLogger("NorremexTlsServer");

        /// <summary>
        /// Source of every policy setting read here (protocols, algorithms, flags, certificate,
        /// session cache, handler) and of the parent socket whose remote endpoint keys cached
        /// sessions.
        /// </summary>
        private SocketController m_controller;
        private BcTlsCrypto m_bcCrypto;
        /// <summary>
        /// Random source shared by new session IDs and post-handshake TLS 1.3 certificate request
        /// contexts.
        /// </summary>
        private RNGCryptoServiceProvider m_RNG;
        /// <summary>
        /// Holds the context sent in the latest TLS 1.3 CertificateRequest: empty during the
        /// handshake, 32 random bytes afterwards.
        /// </summary>
        private byte[] certificateRequestContext;

        static NorremexTlsServer()
        {
            try
            {
                // Reflects into X509Name's non-public default symbol table and maps the ST object
                // identifier to "s". It runs once per process, before any instance exists. If the
                // field is missing or the key is already present, the exception is only logged at
                // debug level and startup continues.
                FieldInfo symbolsInternal = typeof(X509Name).GetField("DefaultSymbolsInternal", BindingFlags.Static | BindingFlags.NonPublic);
                IDictionary<DerObjectIdentifier, string> defaultsInternal = (IDictionary<DerObjectIdentifier, string>)symbolsInternal.GetValue(null);
                defaultsInternal.Add(X509Name.ST, "s");
            }
            catch (Exception e)
            {
                log.Debug("Couldn't add support for the the 's' attribute to X509Name.", e);
            }
        }

        public NorremexTlsServer(SocketController controller, BcTlsCrypto crypto)
            : base(crypto)
        {
            m_controller = controller;
            m_bcCrypto = crypto;
            m_RNG = new RNGCryptoServiceProvider();
        }

        /// <summary>
        /// Set once the handshake finishes. GetCertificateRequest reads it to tell a handshake
        /// request from a post-handshake one under TLS 1.3.
        /// </summary>
        private bool handshakeComplete = false;

        /// <summary>
        /// Versions enabled in the security options.
        /// </summary>
        /// <returns></returns>
        protected override ProtocolVersion[] GetSupportedVersions()
        {
            // Each enabled protocol flag adds one version, lowest first. For example, Tls12|Tls13
            // yields [TLSv12, TLSv13]. If no flag is set, the result is an empty array.
            SecureProtocol protocol = m_controller.SecurityOptions.Protocol;
            IList versions = new List<ProtocolVersion>();

            if ((protocol & SecureProtocol.Tls1) != 0)
                versions.Add(ProtocolVersion.TLSv10);
            if ((protocol & SecureProtocol.Tls11) != 0)
                versions.Add(ProtocolVersion.TLSv11);
            if ((protocol & SecureProtocol.Tls12) != 0)
                versions.Add(ProtocolVersion.TLSv12);
            if ((protocol & SecureProtocol.Tls13) != 0)
                versions.Add(ProtocolVersion.TLSv13);

            ProtocolVersion[] result = new ProtocolVersion[versions.Count];
            versions.CopyTo(result, 0);
            LogVersions(result);
            return result;
        }

        private void LogVersions(ProtocolVersion[] versions)
        {
            StringBuilder builder = new StringBuilder("Supported server versions: ");
            for (int i = 0; i < versions.Length; i++)
            {
                builder.Append(versions[i].ToString());
                if (i + 1 < versions.Length)
                    builder.Append(", ");
            }

            log.Debug(builder.ToString());
        }

        protected override int[] GetSupportedCipherSuites()
        {
            // Maps the configured algorithm set to cipher suite codes, then keeps only those the
            // BouncyCastle crypto can actually support.
            int[] cipherSuites = BCConversions.ConvertCipherSuites(m_controller.SecurityOptions.AllowedAlgorithms);
            return TlsUtilities.GetSupportedCipherSuites(Crypto, cipherSuites);
        }

        public override ProtocolVersion GetServerVersion()
        {
            // The base class picks the version from the client's offer and GetSupportedVersions;
            // this override only logs the outcome.
            ProtocolVersion serverVersion = base.GetServerVersion();
            log.Debug("TLS server negotiated " + serverVersion);
            return serverVersion;
        }

        /// <summary>
        /// Not supported in zalvoTro.
        /// </summary>
        /// <returns>Throws a fatal alert.</returns>
        protected TlsCredentialedSigner GetDsaSignerCredentials()
        {
            // Called for DHE_DSS key exchange; it always aborts the handshake with an
            // internal_error alert.
            throw new TlsFatalAlert(AlertDescription.internal_error);
        }

        /// <summary>
        /// Not supported in zalvoTro
        /// </summary>
        /// <returns></returns>
        protected TlsCredentialedSigner GetECDsaSignerCredentials()
        {
            // Called for ECDHE_ECDSA key exchange; like the DSA path, it always aborts with
            // internal_error.
            throw new TlsFatalAlert(AlertDescription.internal_error);
        }

        private Certificate GetBCCertificates(SslCertificate cert)
        {
            // Converts the configured certificate's full chain to BouncyCastle form by re-parsing
            // each certificate's raw DER bytes, keeping chain order. Each entry carries no
            // per-certificate extensions.
            var chain = cert.GetCertificateChain().GetCertificates();
            var entries = new CertificateEntry[chain.Length];

            for (int i = 0; i < chain.Length; i++)
            {
                BcTlsCertificate bcTlsCertificate = new BcTlsCertificate(m_bcCrypto, chain[i].GetRawCertData());
                entries[i] = new CertificateEntry(bcTlsCertificate, null);
            }

            // TLS 1.3 Certificate messages carry a request context, and the server's own is empty.
            // Earlier versions have no such field, so null is passed.
            var context = TlsUtilities.IsTlsV13(m_context) ? TlsUtilities.EmptyBytes : null;
            return new Certificate(context, entries);
        }

        /// <summary>
        /// Get the RSA encryption credentials from the server certificate,
        /// which must have a private key.
        /// </summary>
        /// <returns></returns>
        protected TlsCredentialedDecryptor GetRsaEncryptionCredentials()
        {
            SslCertificate serverCert = m_controller.SecurityOptions.Certificate;
            Certificate certificate = GetBCCertificates(serverCert);

            // Plain RSA key exchange needs the private key to decrypt the client's premaster
            // secret. A certificate without one ends the handshake with bad_certificate.
            if (serverCert.HasPrivateKey())
            {
                var keyPair = DotNetUtilities.GetRsaKeyPair(serverCert.PrivateKey);
                return new BcDefaultTlsCredentialedDecryptor(m_bcCrypto, certificate, keyPair.Private);
            }
            else
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }
        }

        /// <summary>
        /// Get the RSA signing credentials from the server certificate,
        /// which must have a private key.
        /// </summary>
        /// <returns></returns>
        protected TlsCredentialedSigner GetRsaSignerCredentials()
        {
            // Takes the first usable scheme from the client's signature_algorithms list. Under TLS
            // 1.3 only RSA-PSS with rsaEncryption keys (SHA-256 to SHA-512) qualifies. For
            // example, [ecdsa_secp256r1_sha256, rsa_pss_rsae_sha384] selects rsa_pss_rsae_sha384.
            // Earlier versions need an entry whose signature is rsa, such as (sha256, rsa).
            IList<SignatureAndHashAlgorithm> algorithms = m_context.SecurityParameters.ClientSigAlgs;
            SignatureAndHashAlgorithm selectedAlgorithm = null;

            if (algorithms != null)
            {
                foreach (SignatureAndHashAlgorithm algorithm in algorithms)
                {
                    if (TlsUtilities.IsTlsV13(m_context))
                    {
                        if (algorithm.Signature >= SignatureAlgorithm.rsa_pss_rsae_sha256
                            && algorithm.Signature <= SignatureAlgorithm.rsa_pss_rsae_sha512)
                        {
                            selectedAlgorithm = algorithm;
                            break;
                        }
                    }
                    else if (algorithm.Signature == SignatureAlgorithm.rsa)
                    {
                        selectedAlgorithm = algorithm;
                        break;
                    }
                }
            }

            // If no entry matches, TLS 1.3 falls back to rsa_pss_rsae_sha256. Earlier versions
            // pass null on to the signer, which leaves the choice of default to BouncyCastle.
            if (selectedAlgorithm == null)
            {
                if (TlsUtilities.IsTlsV13(m_context))
                {
                    selectedAlgorithm = SignatureAndHashAlgorithm.rsa_pss_rsae_sha256;
                }
            }

            SslCertificate serverCert = m_controller.SecurityOptions.Certificate;
            Certificate certificate = GetBCCertificates(serverCert);

            if (serverCert.HasPrivateKey())
            {
                // The crypto parameters bind the signer to this connection's context, so it signs
                // with the negotiated version and hash.
                var tlsCryptoParameters = new TlsCryptoParameters(m_context);
                var keyPair = DotNetUtilities.GetRsaKeyPair(serverCert.PrivateKey);
                return new BcDefaultTlsCredentialedSigner(tlsCryptoParameters, m_bcCrypto, keyPair.Private, certificate, selectedAlgorithm);
            }
            else
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }
        }

        /// <summary>
        /// Authentication credentials.
        /// </summary>
        /// <returns></returns>
        public override TlsCredentials GetCredentials()
        {
            TlsCredentials credentials;
            // TLS 1.3 suites do not name a key exchange, so signing credentials are always used
            // there. Earlier versions choose by the negotiated key exchange algorithm.
            if (TlsUtilities.IsTlsV13(m_context))
            {
                credentials = GetRsaSignerCredentials();
            }
            else
            {
                int selectedCipher = m_context.SecurityParameters.KeyExchangeAlgorithm;
                switch (selectedCipher)
                {
                    case KeyExchangeAlgorithm.DHE_DSS:
                        credentials = GetDsaSignerCredentials();
                        break;
                    case KeyExchangeAlgorithm.NULL:
                    case KeyExchangeAlgorithm.DH_anon:
                    case KeyExchangeAlgorithm.ECDH_anon:
                        // Anonymous and NULL key exchanges authenticate no server, so null means
                        // no certificate is sent.
                        credentials = null;
                        break;
                    case KeyExchangeAlgorithm.ECDHE_ECDSA:
                        credentials = GetECDsaSignerCredentials();
                        break;
                    case KeyExchangeAlgorithm.ECDHE_RSA:
                    case KeyExchangeAlgorithm.DHE_RSA:
                        credentials = GetRsaSignerCredentials();
                        break;
                    case KeyExchangeAlgorithm.RSA:
                        credentials = GetRsaEncryptionCredentials();
                        break;
                    default:
                        // Any key exchange not listed above aborts the handshake rather than
                        // continuing without credentials.
                        throw new TlsFatalAlert(AlertDescription.internal_error);
                }
            }

            return credentials;
        }

        public override TlsSession GetSessionToResume(byte[] sessionID)
        {
            // Resumption is looked up only while the DisableSessionResumption flag is clear. A
            // miss, or a disabled cache, returns null, so a full handshake follows.
            if ((m_controller.SecurityOptions.Flags & SecurityFlags.DisableSessionResumption) == 0)
            {
                SSLSessionData cachedSession = m_controller.SecurityOptions.SSLSessionCache.RetrieveSession(sessionID);
                if (cachedSession != null)
                {
                    log.Debug("Resuming session based on session ID");
                    return cachedSession.TLSSession;
                }
            }
            return null;
        }

        private static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; i++)
                if (a1[i] != a2[i])
                    return false;
            return true;
        }

        /// <summary>
        /// New session ID.  Generate a sessionID and return that.
        /// </summary>
        public override byte[] GetNewSessionID()
        {
            // 32 bytes is the longest session ID that TLS 1.2 and earlier allow. The random value
            // becomes the key under which NotifyHandshakeComplete's session is found again.
            byte[] sessionID = new byte[32];
            m_RNG.GetBytes(sessionID);
            return sessionID;
        }

        public override NewSessionTicket GetNewSessionTicket()
        {
            log.Debug("GetNewSessionTicket()");
            // Issues a ticket with zero lifetime and an empty ticket body.
            return new NewSessionTicket(0L, TlsUtilities.EmptyBytes);
        }

        public override void NotifyClientVersion(ProtocolVersion clientVersion)
        {
            log.Debug("Client version: {0}", clientVersion.ToString());
        }

        public override void NotifyOfferedCipherSuites(int[] offeredCipherSuites)
        {
            // The base call records the offer for later suite selection, so it must stay ahead of
            // the logging.
            base.NotifyOfferedCipherSuites(offeredCipherSuites);
            log.Debug("Offered cipher suites: {0}", CipherSuiteUtils.GetFieldNamesString(offeredCipherSuites));
        }

        public override void NotifyHandshakeComplete()
        {

            // Calls the base class first, then sets the flag, so later certificate requests are
            // treated as post-handshake.
            base.NotifyHandshakeComplete();
            handshakeComplete = true;
            log.Debug("Handshake complete");

            // Only TLS 1.2 and earlier sessions are cached here, keyed by the peer's IP address
            // string. This cache is what GetSessionToResume reads.
            if (m_context.ServerVersion.IsEqualOrEarlierVersionOf(ProtocolVersion.TLSv12))
            {
                IPEndPoint remoteEP = (IPEndPoint)m_controller.Parent.RemoteEndPoint;
                SSLSessionData session = new SSLSessionData(m_context.ResumableSession, remoteEP.Address.ToString());
                m_controller.SecurityOptions.SSLSessionCache.SaveSession(session);
            }

            // Reports success to the optional handler with a null error argument.
            if (m_controller.SecurityOptions.HandshakeCompleteHandler != null)
                m_controller.SecurityOptions.HandshakeCompleteHandler(true, null);
        }

        /// <summary>
        /// Request a client certificate for RSA signatures using the default
        /// signature algorithms.  We also publish a list of accepted CA names -
        /// all root certificates from the local machine store that can sign certificates.
        /// </summary>
        /// <returns>null if the server is not setup for mutual authentication,
        /// CertificateRequest otherwise.</returns>
        public override CertificateRequest GetCertificateRequest()
        {
            log.Debug("GetCertificateRequest()");

            // Without the MutualAuthentication flag, null is returned and the client is never
            // asked for a certificate.
            if ((m_controller.SecurityOptions.Flags & SecurityFlags.MutualAuthentication) != 0)
            {
                // Only RSA client certificates are requested, and this list is used only for TLS
                // 1.2 and earlier.
                short[] certificateTypes = new short[] { ClientCertificateType.rsa_sign };

                IList<SignatureAndHashAlgorithm> supportedSignatureAlgorithms = null;

                // Check if we have a valid signature algorithm types
                if (TlsUtilities.IsSignatureAlgorithmsExtensionAllowed(m_context.ServerVersion))
                {
                    // Determine valid signature algorithm types
                    if (supportedSignatureAlgorithms == null)
                    {
                        supportedSignatureAlgorithms = TlsUtilities.GetDefaultSupportedSignatureAlgorithms(m_context);
                    }
                }

                IList<X509Name> certificateAuthorities = new List<X509Name>();
                // Offers as acceptable authorities the subject names of local machine root
                // certificates whose KeyUsage extension includes KeyCertSign. A root without a
                // KeyUsage extension is not listed. Each certificate is added at most once,
                // because of the break.
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);

                // Get the Root certificates from the local machine account
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    // Process custom extensions
                    foreach (X509Extension extension in certificate.Extensions)
                    {
                        // Check whether this certificate can be used for signing
                        if (extension is X509KeyUsageExtension && (((X509KeyUsageExtension)extension).KeyUsages & X509KeyUsageFlags.KeyCertSign) != 0)
                        {
                            certificateAuthorities.Add(new X509Name(certificate.SubjectName.Name));
                            break;
                        }
                    }
                }

                if (TlsUtilities.IsTlsV13(m_context))
                {
                    // RFC 8446 requires an empty context for a request sent during the handshake.
                    // A post-handshake request gets a fresh random 32-byte context so that the
                    // client's reply can be matched to it.
                    if (handshakeComplete)
                    {
                        certificateRequestContext = new byte[32];
                        m_RNG.GetBytes(certificateRequestContext);
                    }
                    else
                    {
                        certificateRequestContext = TlsUtilities.EmptyBytes;
                    }

                    // Null leaves out the signature_algorithms_cert extension, so the
                    // supportedSignatureAlgorithms list covers certificate signatures too.
                    IList<SignatureAndHashAlgorithm> certificateSignatureAlgorithms = null;
                    return new CertificateRequest(certificateRequestContext, supportedSignatureAlgorithms, certificateSignatureAlgorithms, certificateAuthorities);
                }
                else
                {
                    // The pre-1.3 form carries certificate types instead of a request context.
                    return new CertificateRequest(certificateTypes, supportedSignatureAlgorithms, certificateAuthorities);
                }
            }
            else
                return null;
        }

        public override void NotifySecureRenegotiation(bool secureRenegotiation)
        {
            // A secure renegotiation indication needs no action. Without it, TLS 1.3 defers to the
            // base class, while earlier versions only log a warning and go on.
            if (!secureRenegotiation)
            {
                if (TlsUtilities.IsTlsV13(m_context))
                {
                    // If any of the extensions relevent to RFC5746 are present
                    base.NotifySecureRenegotiation(secureRenegotiation);
                }
                else
                {
                    // RFC 5746 - SHOULD initiate the connection close.  Our apps should not be
                    // initiating renegotiation so log file and continue.
                    log.Warn("Secure renegotiation not enabled");
                }
            }
        }

        public override void NotifyAlertReceived(short alertLevel, short alertDescription)
        {
            log.Debug("NotifyAlertReceived(level={0},desc={1})", alertLevel, alertDescription);
            switch (alertDescription)
            {
                // A peer's close_notify is reported to the controller's shutdown state. Every
                // other alert is only logged here.
                case AlertDescription.close_notify:
                    m_controller.SetShuttingDownSSL(false);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returning true makes the protocol send a close_notify alert on closing rather than just
        /// dropping the connection.
        /// </summary>
        public override bool RequiresCloseNotify()
        {
            //We need to send a close notify
            return true;
        }

        /// <summary>
        /// Check the client supplied a valid X509 certficicate.  We simply check
        /// that the certificate and chain can be verified.
        /// Alert if not.
        /// </summary>
        public override void NotifyClientCertificate(Certificate clientCertificate)
        {
            log.Debug("NotifyClientCertificate");

            try
            {
                // An empty client Certificate message throws certificate_required. The catch
                // blocks below do not handle that alert, so it goes up unchanged.
                if (clientCertificate.Length == 0)
                {
                    log.Error("No client certificate supplied");
                    throw new TlsFatalAlert(AlertDescription.certificate_required);
                }

                // Only the first certificate, the client's own, is converted and checked. A chain
                // is built from it alone and verified against the parent socket and the security
                // options.
                TlsCertificate clientCert = clientCertificate.GetCertificateAt(0);
                SslCertificate cert = SslCertificate.CreateFromCerFile(clientCert.GetEncoded());
                CertificateChain chain = new CertificateChain(cert, null);
                chain.VerifyChain(cert, m_controller.Parent, m_controller.SecurityOptions, true);
                log.Info("Client certificate verified successfully");
            }
            catch (CertificateException e)
            {
                log.Error("Client certificate validation failed: {0}", e, e.Message);
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }
            catch (SslHandshakeException e)
            {
                log.Error("Client certificate validation failed: {0}", e, e.Message);
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }
        }

        public override int GetMaxHandshakeMessageSize()
        {
            // Caps any single handshake message at 65536 bytes; a larger message is rejected by
            // the protocol handler.
            return 65536;
        }

        #region Supported cipher suites

        static readonly int[] DefaultCipherSuites =
            {
            /* TLS 1.3 */
            CipherSuite.TLS_CHACHA20_POLY1305_SHA256,
            CipherSuite.TLS_AES_256_GCM_SHA384,
            CipherSuite.TLS_AES_128_GCM_SHA256,

            /* ECDHE RSA */
            CipherSuite.TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256,
            CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384,
            CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256,
            CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384,
            CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256,
            CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA,
            CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA,

            /* DHE RSA */
            CipherSuite.TLS_DHE_RSA_WITH_CHACHA20_POLY1305_SHA256,
            CipherSuite.TLS_DHE_RSA_WITH_AES_256_GCM_SHA384,
            CipherSuite.TLS_DHE_RSA_WITH_AES_128_GCM_SHA256,
            CipherSuite.TLS_DHE_RSA_WITH_AES_256_CBC_SHA256,
            CipherSuite.TLS_DHE_RSA_WITH_AES_128_CBC_SHA256,
            CipherSuite.TLS_DHE_RSA_WITH_AES_256_CBC_SHA,
            CipherSuite.TLS_DHE_RSA_WITH_AES_128_CBC_SHA,

            /* RSA */
            CipherSuite.TLS_RSA_WITH_AES_256_GCM_SHA384,
            CipherSuite.TLS_RSA_WITH_AES_128_GCM_SHA256,
            CipherSuite.TLS_RSA_WITH_AES_256_CBC_SHA256,
            CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA256,
            CipherSuite.TLS_RSA_WITH_AES_256_CBC_SHA,
            CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA
            };

        #endregion
    }
}
