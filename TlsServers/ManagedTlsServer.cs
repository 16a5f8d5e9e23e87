/*
 * Runs the server side of a TLS handshake for one socket controller. It answers the TLS engine's
 * callbacks with protocol versions, cipher suites, credentials, session resumption and
 * client-certificate requests, all drawn from the controller's connection info. The engine asks
 * for versions and suites first, then calls GetCredentials, which chooses an RSA signer or
 * decryptor by key exchange. Next comes the optional certificate request and client-certificate
 * check, and finally NotifyHandshakeComplete, which caches the resumable session and fires the
 * handshake-state callback. The handshakeCompleted flag set there changes what a later TLS 1.3
 * certificate request carries. The random generator it uses is shared by session IDs and request
 * contexts and is released by Dispose.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using EnterpriseDT.Mentalis.Security.Ssl;
using EnterpriseDT.Util.Debug;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CertificateWrappers;
using CipherSuiteLookup;
using CertificateValidation;
using CipherSuiteNames;
using SessionStore;
using Tls.Sockets;

namespace TlsServers
{
	/// <summary>
	/// Holds a random number generator, so the owner should call Dispose once the connection is
	/// finished with.
	/// </summary>
	internal class ManagedTlsServer : AbstractTlsServer, IDisposable
	{
		private static Logger log;

		private SocketController socketController;

		private BcTlsCrypto crypto;

		private System.Security.Cryptography.RNGCryptoServiceProvider random;

		/// <summary>
		/// Context of the most recent TLS 1.3 certificate request: empty during the handshake and
		/// 32 random bytes after it.
		/// </summary>
		private byte[] certificateRequestContext;

		/// <summary>
		/// Set by NotifyHandshakeComplete and read by GetCertificateRequest to tell a handshake
		/// request from a post-handshake one.
		/// </summary>
		private bool handshakeCompleted = false;

		static ManagedTlsServer()
		{
			log = Logger.GetLogger("NorremexTlsServer");
			try
			{
				// Registers "s" as a label for the ST attribute in X509Name's private default
				// symbol table through reflection. If the field is missing or Add throws, the
				// failure is only logged at debug level and the class still loads.
				FieldInfo field = typeof(X509Name).GetField("DefaultSymbolsInternal", BindingFlags.Static | BindingFlags.NonPublic);
				IDictionary<DerObjectIdentifier, string> defaultSymbols = (IDictionary<DerObjectIdentifier, string>)field.GetValue(null);
				defaultSymbols.Add(X509Name.ST, "s");
			}
			catch (Exception ex)
			{
				log.Debug("Couldn't add support for the the 's' attribute to X509Name.", ex);
			}
		}

		public void Dispose()
		{
			random.Dispose();
		}

		public ManagedTlsServer(SocketController socketController, BcTlsCrypto crypto)
			: base(crypto)
		{
			this.socketController = socketController;
			this.crypto = crypto;
			random = new System.Security.Cryptography.RNGCryptoServiceProvider();
		}

		/// <summary>
		/// Maps each protocol flag set in the connection info to a TLS version, in ascending order.
		/// For example, Tls12|Tls13 yields [TLSv12, TLSv13]. If no flag is set, the result is an
		/// empty array.
		/// </summary>
		protected override ProtocolVersion[] GetSupportedVersions()
		{
			SecureProtocol protocol = socketController.ConnectionInfo().Protocol;
			IList enabledVersions = new List<ProtocolVersion>();
			if ((protocol & SecureProtocol.Tls1) != 0)
			{
				enabledVersions.Add(ProtocolVersion.TLSv10);
			}
			if ((protocol & SecureProtocol.Tls11) != 0)
			{
				enabledVersions.Add(ProtocolVersion.TLSv11);
			}
			if ((protocol & SecureProtocol.Tls12) != 0)
			{
				enabledVersions.Add(ProtocolVersion.TLSv12);
			}
			if ((protocol & SecureProtocol.Tls13) != 0)
			{
				enabledVersions.Add(ProtocolVersion.TLSv13);
			}
			ProtocolVersion[] versions = new ProtocolVersion[enabledVersions.Count];
			enabledVersions.CopyTo(versions, 0);
			LogProtocolVersions(versions);
			return versions;
		}

		/// <summary>
		/// Joins the versions with ", " and puts no separator after the last one.
		/// </summary>
		private void LogProtocolVersions(ProtocolVersion[] protocolVersions)
		{
			StringBuilder stringBuilder = new StringBuilder("Supported server versions: ");
			for (int i = 0; i < protocolVersions.Length; i++)
			{
				stringBuilder.Append(protocolVersions[i].ToString());
				if (i + 1 < protocolVersions.Length)
				{
					stringBuilder.Append(", ");
				}
			}
			log.Debug(stringBuilder.ToString());
		}

		/// <summary>
		/// Converts the configured algorithms to suite codes and then keeps only those the crypto
		/// provider supports. The logged list is the one before filtering.
		/// </summary>
		protected override int[] GetSupportedCipherSuites()
		{
			int[] cipherSuites = CipherSuiteConverter.ToCipherSuiteCodes(socketController.ConnectionInfo().GetSslAlgorithms());
			log.Debug("Server cipher suites: {0}", CipherSuiteFormatter.Format(cipherSuites));
			return TlsUtilities.GetSupportedCipherSuites(base.Crypto, cipherSuites);
		}

		/// <summary>
		/// The base class makes the choice; this override only logs it.
		/// </summary>
		public override ProtocolVersion GetServerVersion()
		{
			ProtocolVersion serverVersion = base.GetServerVersion();
			log.Debug("TLS server negotiated " + serverVersion);
			return serverVersion;
		}

		/// <summary>
		/// Throws an internal_error fatal alert, which aborts the handshake when a DHE_DSS suite is
		/// negotiated.
		/// </summary>
		protected TlsCredentialedSigner CreateDheDssCredentials()
		{
			log.Error("DHE_DSS certificates not supported");
			throw new TlsFatalAlert(AlertDescription.internal_error);
		}

		/// <summary>
		/// Throws an internal_error fatal alert, which aborts the handshake when an ECDHE_ECDSA
		/// suite is negotiated.
		/// </summary>
		protected TlsCredentialedSigner CreateEcdheEcdsaCredentials()
		{
			log.Error("ECDHE_ECDSA certificates not supported");
			throw new TlsFatalAlert(AlertDescription.internal_error);
		}

		/// <summary>
		/// Wraps each certificate's raw bytes from the chain validator, in the order that validator
		/// returns them, with no per-entry extensions. TLS 1.3 requires an empty request context in
		/// the server's Certificate message; earlier versions use null.
		/// </summary>
		private Certificate BuildCertificateChain(ConnectionCallbacks certificate)
		{
			ConnectionCallbacks[] chain = certificate.GetChainValidator().GetChainCertificates();
			CertificateEntry[] certificateEntries = new CertificateEntry[chain.Length];
			for (int i = 0; i < chain.Length; i++)
			{
				BcTlsCertificate tlsCertificate = new BcTlsCertificate(crypto, chain[i].GetRawData());
				certificateEntries[i] = new CertificateEntry(tlsCertificate, null);
			}
			byte[] requestContext = (TlsUtilities.IsTlsV13(m_context) ? TlsUtilities.EmptyBytes : null);
			return new Certificate(requestContext, certificateEntries);
		}

		/// <summary>
		/// Builds credentials for RSA key transport, where the server decrypts the client's
		/// premaster secret with its private key. A certificate without a private key ends the
		/// handshake with bad_certificate.
		/// </summary>
		protected TlsCredentialedDecryptor CreateRsaDecryptorCredentials()
		{
			ConnectionCallbacks certificate = socketController.ConnectionInfo().Certificate;
			Certificate tlsCertificate = BuildCertificateChain(certificate);
			if (certificate.HasPrivateKey())
			{
				AsymmetricCipherKeyPair rsaKeyPair = DotNetUtilities.GetRsaKeyPair(certificate.GetRsaPrivateKey());
				return new BcDefaultTlsCredentialedDecryptor(crypto, tlsCertificate, rsaKeyPair.Private);
			}
			throw new TlsFatalAlert(AlertDescription.bad_certificate);
		}

		/// <summary>
		/// Takes the first client-offered algorithm that fits the version. Under TLS 1.3 that is an
		/// RSA-PSS-RSAE scheme from sha256 to sha512; earlier it is any entry whose signature is
		/// rsa. For example, a TLS 1.3 client offering ecdsa_secp256r1_sha256 then
		/// rsa_pss_rsae_sha384 gets rsa_pss_rsae_sha384. Before TLS 1.3, no match leaves null,
		/// which is passed on to the signer as is.
		/// </summary>
		protected TlsCredentialedSigner GetRsaSignerCredentials()
		{
			IList<SignatureAndHashAlgorithm> clientSigAlgs = m_context.SecurityParameters.ClientSigAlgs;
			SignatureAndHashAlgorithm signatureAndHashAlgorithm = null;
			if (clientSigAlgs != null)
			{
				foreach (SignatureAndHashAlgorithm sigAlg in clientSigAlgs)
				{
					if (TlsUtilities.IsTlsV13(m_context))
					{
						if (sigAlg.Signature >= SignatureAlgorithm.rsa_pss_rsae_sha256 && sigAlg.Signature <= SignatureAlgorithm.rsa_pss_rsae_sha512)
						{
							signatureAndHashAlgorithm = sigAlg;
							break;
						}
						continue;
					}
					if (sigAlg.Signature == SignatureAlgorithm.rsa)
					{
						signatureAndHashAlgorithm = sigAlg;
						break;
					}
				}
			}
			// A TLS 1.3 client that offered no RSA-PSS-RSAE scheme still gets rsa_pss_rsae_sha256.
			if (signatureAndHashAlgorithm == null && TlsUtilities.IsTlsV13(m_context))
			{
				signatureAndHashAlgorithm = SignatureAndHashAlgorithm.rsa_pss_rsae_sha256;
			}
			ConnectionCallbacks certificate = socketController.ConnectionInfo().Certificate;
			Certificate tlsCertificate = BuildCertificateChain(certificate);
			if (certificate.HasPrivateKey())
			{
				TlsCryptoParameters tlsCryptoParameters = new TlsCryptoParameters(m_context);
				AsymmetricCipherKeyPair rsaKeyPair = DotNetUtilities.GetRsaKeyPair(certificate.GetRsaPrivateKey());
				return new BcDefaultTlsCredentialedSigner(tlsCryptoParameters, crypto, rsaKeyPair.Private, tlsCertificate, signatureAndHashAlgorithm);
			}
			throw new TlsFatalAlert(AlertDescription.bad_certificate);
		}

		/// <summary>
		/// TLS 1.3 negotiates key exchange apart from authentication, so it always uses the RSA
		/// signer. Earlier versions choose by the negotiated key exchange. Anonymous and NULL
		/// exchanges return null, so no server certificate is sent, and unknown exchanges abort
		/// with internal_error.
		/// </summary>
		public override TlsCredentials GetCredentials()
		{
			if (TlsUtilities.IsTlsV13(m_context))
			{
				return GetRsaSignerCredentials();
			}
			int keyExchangeAlgorithm = m_context.SecurityParameters.KeyExchangeAlgorithm;
			switch (keyExchangeAlgorithm)
			{
			case KeyExchangeAlgorithm.DHE_DSS:
				return CreateDheDssCredentials();
			case KeyExchangeAlgorithm.NULL:
			case KeyExchangeAlgorithm.DH_anon:
			case KeyExchangeAlgorithm.ECDH_anon:
				return null;
			case KeyExchangeAlgorithm.ECDHE_ECDSA:
				return CreateEcdheEcdsaCredentials();
			case KeyExchangeAlgorithm.DHE_RSA:
			case KeyExchangeAlgorithm.ECDHE_RSA:
				return GetRsaSignerCredentials();
			case KeyExchangeAlgorithm.RSA:
				return CreateRsaDecryptorCredentials();
			default:
				throw new TlsFatalAlert(AlertDescription.internal_error);
			}
		}

		/// <summary>
		/// Unless the DisableSessionResumption flag is set, looks the session ID up in the shared
		/// cache. A null result makes the engine run a full handshake.
		/// </summary>
		public override TlsSession GetSessionToResume(byte[] sessionID)
		{
			if ((socketController.ConnectionInfo().GetSecurityFlags() & SecurityFlags.DisableSessionResumption) == 0)
			{
				CachedSession session = socketController.ConnectionInfo().GetSessionCache().GetBySessionId(sessionID);
				if (session != null)
				{
					log.Debug("Resuming session based on session ID");
					return session.GetSession();
				}
			}
			return null;
		}

		public override byte[] GetNewSessionID()
		{
			// 32 bytes is the largest session ID TLS allows.
			byte[] sessionID = new byte[32];
			random.GetBytes(sessionID);
			return sessionID;
		}

		public override NewSessionTicket GetNewSessionTicket()
		{
			log.Debug("GetNewSessionTicket()");
			// Under TLS 1.3 with a resumable session, the ticket carries the session ID and a
			// 7200-second lifetime hint, so a returning ticket maps back to the cached session. In
			// all other cases an empty ticket with zero lifetime is returned.
			if (TlsUtilities.IsTlsV13(m_context) && m_context.ResumableSession != null)
			{
				log.Debug("Generating TLS 1.3 session ticket");
				return new NewSessionTicket(7200L, m_context.ResumableSession.SessionID);
			}
			return new NewSessionTicket(0L, TlsUtilities.EmptyBytes);
		}

		public override void NotifyClientVersion(ProtocolVersion clientVersion)
		{
			log.Debug("Client version: {0}", clientVersion.ToString());
		}

		/// <summary>
		/// The base call comes first so the base class records the offered suites it later selects
		/// from.
		/// </summary>
		public override void NotifyOfferedCipherSuites(int[] offeredCipherSuites)
		{
			base.NotifyOfferedCipherSuites(offeredCipherSuites);
			log.Debug("Offered client cipher suites: {0}", CipherSuiteFormatter.Format(offeredCipherSuites));
		}

		/// <summary>
		/// Calls the base first, then sets the flag that later certificate requests depend on. A
		/// resumable session is stored under the controller's cache key, so GetSessionToResume can
		/// find it. The handshake-state callback, if set, receives true and null.
		/// </summary>
		public override void NotifyHandshakeComplete()
		{
			base.NotifyHandshakeComplete();
			handshakeCompleted = true;
			int[] selectedCipherSuites = new int[1] { m_selectedCipherSuite };
			log.Debug("Handshake complete. Selected cipher suite: {0}", CipherSuiteFormatter.Format(selectedCipherSuites));
			if (m_context.ResumableSession != null)
			{
				string sessionKey = socketController.GetSessionCacheKey();
				CachedSession session = new CachedSession(m_context.ResumableSession, sessionKey);
				socketController.ConnectionInfo().GetSessionCache().AddSession(session);
				if (m_context.ServerVersion.Equals(ProtocolVersion.TLSv13))
				{
					log.Debug("Saved TLS 1.3 session for resumption");
				}
				else
				{
					log.Debug("Saved TLS 1.2 session for resumption");
				}
			}
			if (socketController.ConnectionInfo().GetHandshakeState() != null)
			{
				socketController.ConnectionInfo().GetHandshakeState()(true, null);
			}
		}

		/// <summary>
		/// Returns null unless MutualAuthentication is set. The certificate-authority list holds
		/// the subject of each LocalMachine root certificate whose key-usage extension includes
		/// KeyCertSign. Roots without that extension are left out, and the break stops one
		/// certificate from being added twice.
		/// </summary>
		public override Org.BouncyCastle.Tls.CertificateRequest GetCertificateRequest()
		{
			log.Debug("GetCertificateRequest()");
			if ((socketController.ConnectionInfo().GetSecurityFlags() & SecurityFlags.MutualAuthentication) != 0)
			{
				short[] certificateTypes = new short[1] { ClientCertificateType.rsa_sign };
				IList<SignatureAndHashAlgorithm> supportedSignatureAlgorithms = null;
				if (TlsUtilities.IsSignatureAlgorithmsExtensionAllowed(m_context.ServerVersion) && supportedSignatureAlgorithms == null)
				{
					supportedSignatureAlgorithms = TlsUtilities.GetDefaultSupportedSignatureAlgorithms(m_context);
				}
				IList<X509Name> certificateAuthorities = new List<X509Name>();
				using (X509Store x509Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
				{
					x509Store.Open(OpenFlags.OpenExistingOnly);
					X509Certificate2Enumerator certificateEnumerator = x509Store.Certificates.GetEnumerator();
					while (certificateEnumerator.MoveNext())
					{
						X509Certificate2 rootCertificate = certificateEnumerator.Current;
						X509ExtensionEnumerator extensionEnumerator = rootCertificate.Extensions.GetEnumerator();
						while (extensionEnumerator.MoveNext())
						{
							System.Security.Cryptography.X509Certificates.X509Extension extension = extensionEnumerator.Current;
							if (extension is X509KeyUsageExtension && (((X509KeyUsageExtension)extension).KeyUsages & X509KeyUsageFlags.KeyCertSign) != 0)
							{
								certificateAuthorities.Add(new X509Name(rootCertificate.SubjectName.Name));
								break;
							}
						}
					}
				}
				// TLS 1.3 requests carry a context plus signature algorithms instead of
				// certificate types. Before the handshake completes the context is empty; after
				// it, 32 random bytes distinguish a post-handshake request.
				if (TlsUtilities.IsTlsV13(m_context))
				{
					if (handshakeCompleted)
					{
						certificateRequestContext = new byte[32];
						random.GetBytes(certificateRequestContext);
					}
					else
					{
						certificateRequestContext = TlsUtilities.EmptyBytes;
					}
					IList<SignatureAndHashAlgorithm> supportedSignatureAlgorithmsCert = null;
					return new Org.BouncyCastle.Tls.CertificateRequest(certificateRequestContext, supportedSignatureAlgorithms, supportedSignatureAlgorithmsCert, certificateAuthorities);
				}
				// Before TLS 1.3, only rsa_sign client certificates are requested.
				return new Org.BouncyCastle.Tls.CertificateRequest(certificateTypes, supportedSignatureAlgorithms, certificateAuthorities);
			}
			return null;
		}

		/// <summary>
		/// A true value needs no action. For false, TLS 1.3 defers to the base class, while earlier
		/// versions only log a warning, and this override lets the handshake continue.
		/// </summary>
		public override void NotifySecureRenegotiation(bool secureRenegotiation)
		{
			if (!secureRenegotiation)
			{
				if (TlsUtilities.IsTlsV13(m_context))
				{
					base.NotifySecureRenegotiation(secureRenegotiation);
				}
				else
				{
					log.Warn("Secure renegotiation not enabled");
				}
			}
		}

		/// <summary>
		/// Only close_notify changes state, marking the controller disconnected; other alerts are
		/// just logged.
		/// </summary>
		public override void NotifyAlertReceived(short alertLevel, short alertDescription)
		{
			log.Debug("NotifyAlertReceived(level={0},desc={1})", alertLevel, alertDescription);
			if (alertDescription == AlertDescription.close_notify)
			{
				socketController.SetConnected(false);
			}
		}

		public override bool RequiresCloseNotify()
		{
			return true;
		}

		/// <summary>
		/// Only the leaf at index 0 is checked, by CertificateVerifier against the controller's
		/// transport and connection info. Both caught exception types become bad_certificate. The
		/// certificate_required alert for an empty chain is not one of those types, so it
		/// propagates unchanged.
		/// </summary>
		public override void NotifyClientCertificate(Certificate clientCertificate)
		{
			log.Debug("NotifyClientCertificate");
			try
			{
				if (clientCertificate.Length == 0)
				{
					log.Error("No client certificate supplied");
					throw new TlsFatalAlert(AlertDescription.certificate_required);
				}
				TlsCertificate leafCertificate = clientCertificate.GetCertificateAt(0);
				ConnectionCallbacks serverCertificate = ConnectionCallbacks.FromBytes(leafCertificate.GetEncoded());
				CertificateVerifier verifier = new CertificateVerifier(serverCertificate, null);
				verifier.ValidateServerCertificate(serverCertificate, socketController.Transport(), socketController.ConnectionInfo(), true);
				log.Info("Client certificate verified successfully");
			}
			catch (EnterpriseDT.Mentalis.Security.Certificates.CertificateException ex)
			{
				log.Error("Client certificate validation failed: {0}", ex, ex.Message);
				throw new TlsFatalAlert(AlertDescription.bad_certificate);
			}
			catch (EnterpriseDT.Mentalis.Security.Ssl.Shared.SslHandshakeException ex)
			{
				log.Error("Client certificate validation failed: {0}", ex, ex.Message);
				throw new TlsFatalAlert(AlertDescription.bad_certificate);
			}
		}

		/// <summary>
		/// Caps any single handshake message at 65536 bytes.
		/// </summary>
		public override int GetMaxHandshakeMessageSize()
		{
			return 65536;
		}
	}
}
