/*
 * Runs the client side of a BouncyCastle TLS handshake for one connection, taking cipher suites,
 * protocol versions and several security flags from that connection's configuration. The
 * BouncyCastle protocol engine calls these overrides during the handshake, and Init must come
 * first: it hands the context to the authentication object and the connection, and later members
 * read m_context. Finished sessions go into the connection's session cache under its session cache
 * key, both when the handshake completes and when a TLS 1.3 ticket arrives. GetSessionToResume
 * reads that cache on the next connection. Completion is reported through the connection's
 * handshake-state callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Asn1Cert = Org.BouncyCastle.Asn1.X509.X509CertificateStructure;
using EnterpriseDT.Mentalis.Security.Ssl.Shared;
using EnterpriseDT.Util.Debug;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;
using System.Net.Sockets;
using System.Collections;
using Org.BouncyCastle.Crypto.Agreement;
using EnterpriseDT.Mentalis.Security;
using EnterpriseDT.Mentalis.Security.Ssl;
using SslConfiguration;
using Tls.Sockets;
using SessionStore;
using CertificateWrappers;
using CipherSuiteLookup;
using CipherSuiteNames;

namespace TlsSessionClient
{
    internal class SessionAwareTlsClient : AbstractTlsClient
    {
        /// <summary>
        /// A single static logger shared by every instance, so all debug output from these clients
        /// goes through one named logger.
        /// </summary>
        private static Logger log = Logger.GetLogger("NorremexTlsClient");
        /// <summary>
        /// Built in the constructor and given the context in Init; GetAuthentication hands back
        /// this same instance for each handshake.
        /// </summary>
        private NorremexTlsAuthentication mNorremexTlsAuthentication;
        private SocketController mConnection;
        /// <summary>
        /// Holds the most recent ticket from NotifyNewSessionTicket; each new ticket overwrites the
        /// previous one.
        /// </summary>
        private NewSessionTicket mNewSessionTicket;

		protected override int[] GetSupportedCipherSuites()
        {
            // The connection's configured algorithms are turned into numeric suite codes here; the
            // next call drops any code the Crypto provider cannot perform before the list is
            // offered.
            int[] suites = CipherSuiteConverter.ToCipherSuiteCodes(mConnection.ConnectionInfo().GetSslAlgorithms());
            log.Debug("Supported client cipher suites: {0}", CipherSuiteFormatter.Format(suites));
            return TlsUtilities.GetSupportedCipherSuites(Crypto, suites);
		}

        /// <summary>
        /// Builds the offered versions newest first, testing each protocol flag on its own, so
        /// Tls13|Tls12 yields TLSv13 then TLSv12, and no flags set yields an empty array.
        /// </summary>
        protected override ProtocolVersion[] GetSupportedVersions()
        {
            SecureProtocol enabledProtocols = mConnection.ConnectionInfo().Protocol;
            var protocols = new System.Collections.Generic.List<ProtocolVersion>();

            if ((enabledProtocols & SecureProtocol.Tls13) != 0)
                protocols.Add(ProtocolVersion.TLSv13);
            if ((enabledProtocols & SecureProtocol.Tls12) != 0)
                protocols.Add(ProtocolVersion.TLSv12);
            if ((enabledProtocols & SecureProtocol.Tls11) != 0)
                protocols.Add(ProtocolVersion.TLSv11);
            if ((enabledProtocols & SecureProtocol.Tls1) != 0)
                protocols.Add(ProtocolVersion.TLSv10);

            var result = new ProtocolVersion[protocols.Count];
            protocols.CopyTo(result, 0);

            PrintSupportedClientVersions(result);

            return result;
        }

		/// <summary>
		/// Joins the versions with ", " only between entries, so two versions give "Supported
		/// client versions: A, B" with no trailing separator.
		/// </summary>
		private void PrintSupportedClientVersions(ProtocolVersion[] versions)
        {
            var sb = new System.Text.StringBuilder("Supported client versions: ");
			for (int i = 0; i < versions.Length; ++i)
			{
				sb.Append(versions[i].ToString());
				if (i + 1 < versions.Length)
					sb.Append(", ");
			}
			log.Debug(sb.ToString());
		}

        public override TlsAuthentication GetAuthentication()
        {
            return mNorremexTlsAuthentication;
        }

        public SessionAwareTlsClient(SocketController connection, BcTlsCrypto crypto) : base(crypto)
        {
            mConnection = connection;
            mNorremexTlsAuthentication = new NorremexTlsAuthentication(connection, crypto);
        }

        /// <summary>
        /// base.Init must run first because it stores the context in m_context, which
        /// NotifyHandshakeComplete, NotifyNewSessionTicket and GetDHGroupVerifier read later.
        /// </summary>
        public override void Init(TlsClientContext context)
        {
            base.Init(context);
            mNorremexTlsAuthentication.Context = context;
            mConnection.SetContext(context);
        }

		/// <summary>
		/// Only close_notify marks the connection as disconnected; any other alert is logged and
		/// left for the engine to handle.
		/// </summary>
		public override void NotifyAlertReceived(short alertLevel, short alertDescription)
        {
            log.Debug("NotifyAlertReceived(level={0},desc={1})", alertLevel, alertDescription);
            if (alertDescription == Org.BouncyCastle.Tls.AlertDescription.close_notify)
            {
                mConnection.SetConnected(false);
            }
		}

		public override void NotifyServerVersion(ProtocolVersion serverVersion)
        {
            log.Debug("Server version: {0}", serverVersion.ToString());
        }

		public override void NotifySelectedCipherSuite(int selectedCipherSuite)
        {
			log.Debug("Selected cipher suite: {0}", CipherSuiteFormatter.GetName(selectedCipherSuite));

			// The base call lets AbstractTlsClient record the chosen suite, so leaving it out
			// would change base behaviour that depends on it.
			base.NotifySelectedCipherSuite(selectedCipherSuite);
		}

        public override void NotifyHandshakeComplete()
        {
            base.NotifyHandshakeComplete();
            log.Debug("Handshake complete");

            // The same key is used to store here and to look up in GetSessionToResume and
            // GetExternalPsks, so both sides must agree on it.
            var hostname = mConnection.GetSessionCacheKey();

            // Check if this is TLS 1.2 or earlier (supports session caching via SessionParameters)
            if (m_context.ServerVersion.IsEqualOrEarlierVersionOf(ProtocolVersion.TLSv12))
            {
                // RFC 5246 style session caching for TLS 1.2 and earlier
                var session = new CachedSession(m_context.ResumableSession, hostname);
                // For TLS 1.2 and earlier, the context's resumable session is cached with no check
                // for null.
                mConnection.ConnectionInfo().GetSessionCache().AddSession(session);
                log.Debug("Cached TLS 1.2 session for hostname: {0}", hostname);
            }
            // Check if this is TLS 1.3 (can use PSK from session parameters since we're client)
            else if (m_context.ServerVersion.Equals(ProtocolVersion.TLSv13))
            {
                if (m_context.ResumableSession != null)
                {
                    // Cache TLS 1.3 session as resumable (client can access PSK)
                    var session = new CachedSession(m_context.ResumableSession, hostname, true, -1);
                    mConnection.ConnectionInfo().GetSessionCache().AddSession(session);
                    log.Debug("Cached TLS 1.3 session for hostname: {0}", hostname);
                }
            }

            // The callback runs after caching, passing true and null, so a listener reacting to
            // completion already finds the session in the cache.
            if(mConnection.ConnectionInfo().GetHandshakeState() != null)
                mConnection.ConnectionInfo().GetHandshakeState()(true, null);
        }

        /// <summary>
        /// Every path here returns null: each failed check returns early, and so does the path that
        /// reaches the end. Any exception is only logged, so no external PSK is ever offered.
        /// </summary>
        public override IList<TlsPskExternal> GetExternalPsks()
        {
            try
            {
                // Check if session resumption is disabled
                if ((mConnection.ConnectionInfo().GetSecurityFlags() & SecurityFlags.DisableSessionResumption) != 0)
                    return null;

                var hostname = mConnection.GetSessionCacheKey();
                var cachedSession = mConnection.ConnectionInfo().GetSessionCache().GetByHostName(hostname);
                
                if (cachedSession == null || cachedSession.GetSession() == null || !cachedSession.GetSession().IsResumable)
                    return null;
                    
                // Extract PSK from cached session since we're the client
                var sessionParams = cachedSession.GetSession().ExportSessionParameters();
                if (sessionParams == null)
                    return null;
                    
                var pskIdentity = sessionParams.PskIdentity;
                if (pskIdentity == null || pskIdentity.Length == 0)
                    return null;
                    
                // Convert TlsSecret to byte[] then to TlsSecret with BC crypto
                var masterSecret = sessionParams.MasterSecret;
                if (masterSecret == null)
                    return null;
                    
                var masterSecretBytes = masterSecret.Extract();
                var crypto = new BcTlsCrypto(new SecureRandom());
                // The extracted bytes are wrapped in a new secret from a freshly seeded
                // BcTlsCrypto; the result is not used afterwards.
                masterSecret = crypto.CreateSecret(masterSecretBytes);
                    
                // BouncyCastle's TLS 1.3 client does not resume, so no resumption PSK is offered
                return null;
            }
            catch (Exception e)
            {
                log.Debug("Failed to retrieve resumption PSK: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Only the PSK-with-(EC)DHE mode is offered, so any PSK resumption would still run a fresh
        /// key exchange.
        /// </summary>
        public override short[] GetPskKeyExchangeModes()
        {
            // TLS 1.3 PSK with (EC)DHE key exchange mode (mode 1 = psk_dhe_ke)
            return new short[] { PskKeyExchangeMode.psk_dhe_ke };
        }

        /// <summary>
        /// The engine calls this after the handshake once the server sends a ticket, so
        /// m_context.ServerVersion is already set when it is read here.
        /// </summary>
        public override void NotifyNewSessionTicket(NewSessionTicket newSessionTicket)
        {
            log.Debug("New TLS 1.3 session ticket received");
            mNewSessionTicket = newSessionTicket;
            
            // Save TLS 1.3 session using resumable session and session ticket
            if (m_context.ServerVersion.Equals(ProtocolVersion.TLSv13))
            {
                if (m_context.ResumableSession != null)
                {
                    var hostname = mConnection.GetSessionCacheKey();
                    // Cache as resumable TLS 1.3 session
                    var session = new CachedSession(m_context.ResumableSession, hostname, true, newSessionTicket.TicketLifetimeHint);
                    mConnection.ConnectionInfo().GetSessionCache().AddSession(session);
                    log.Debug("Saved session for hostname: {0}", hostname);
                }
            }
        }
        /// <summary>
        /// Returns the cached TlsSession as it stands, with no resumability check. It returns null
        /// when the disable flag is set or the cache has no entry for the key.
        /// </summary>
        public override TlsSession GetSessionToResume()
        {
            // Check if session resumption is disabled
            if ((mConnection.ConnectionInfo().GetSecurityFlags() & SecurityFlags.DisableSessionResumption) == 0)
            {
                var hostname = mConnection.GetSessionCacheKey();
            var cachedSession = mConnection.ConnectionInfo().GetSessionCache().GetByHostName(hostname);
                
                if (cachedSession != null)
                {
                    log.Debug("Resuming TLS session for hostname: {0}", hostname);
                    return cachedSession.GetSession();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false only when DisableSessionResumption is set; otherwise it lets the engine
        /// resume without the extended master secret.
        /// </summary>
        public override bool AllowLegacyResumption()
        {
            // Support session resumption if not disabled (for TLS 1.2 and lower)
            if ((mConnection.ConnectionInfo().GetSecurityFlags() & SecurityFlags.DisableSessionResumption) != 0)
            {
                log.Debug("Session resumption disabled for TLS 1.2 and lower (not supported for TLS 1.3)");
                return false;
            }
            log.Debug("Session resumption enabled");
            return true;
        }

        /// <summary>
        /// Custom groups are accepted only when the flag is set and the negotiated version is TLS
        /// 1.2 or earlier; in every other case the base verifier's stricter group check applies.
        /// </summary>
        public override TlsDHGroupVerifier GetDHGroupVerifier()
        {
            if ((mConnection.ConnectionInfo().GetSecurityFlags() & SecurityFlags.AllowCustomDHGroups) != 0
                && m_context.ServerVersion.IsEqualOrEarlierVersionOf(ProtocolVersion.TLSv12))
            {
                log.Debug("Allowing custom DH groups to be accepted");
                return new PermissiveDHGroupVerifier();
            }
            
            return base.GetDHGroupVerifier();
        }

        /// <summary>
        /// The extended master secret stays required unless the
        /// DisableExtendedMasterSecretSessionResumption flag is set, even though
        /// ShouldUseExtendedMasterSecret always asks for it.
        /// </summary>
        public override bool RequiresExtendedMasterSecret()
        {
            // Return false if SecurityFlags indicate that extended master secret should not be required
            if ((mConnection.ConnectionInfo().GetSecurityFlags() & SecurityFlags.DisableExtendedMasterSecretSessionResumption) != 0)
            {
                log.Debug("Extended master secret not required for TLS 1.2 and lower session resumption");
                return false;
            }
            return true;
            }

        public override bool ShouldUseExtendedMasterSecret()
        {
            return true;
        }

        public override bool RequiresCloseNotify()
        {
            return true;
        }

        /// <summary>
        /// Caps any single handshake message at 65536 bytes; the engine rejects larger messages.
        /// </summary>
        public override int GetMaxHandshakeMessageSize()
        {
            return 65536;
        }

        /// <summary>
        /// Returns true only for the three suite codes listed and false for every other value.
        /// </summary>
        public static bool IsTls13CipherSuite(int cs)
        {
            switch (cs)
            {
                case CipherSuite.TLS_AES_128_GCM_SHA256:
                case CipherSuite.TLS_AES_256_GCM_SHA384:
                case CipherSuite.TLS_CHACHA20_POLY1305_SHA256:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// DH group verifier that allows any DH group negotiated by a server 
        /// as long as it meets the minimum prime size requirement.
        /// </summary>
        private class PermissiveDHGroupVerifier : DefaultTlsDHGroupVerifier
        {
            /// <summary>
            /// Only the minimum prime size inherited from DefaultTlsDHGroupVerifier is checked, so
            /// a server-chosen group passes whenever its prime is large enough, whether or not it
            /// is a known group.
            /// </summary>
            public override bool Accept(Org.BouncyCastle.Tls.Crypto.DHGroup dhGroup)
            {
                // Use the default minimum size check but allow any group
                return CheckMinimumPrimeBits(dhGroup);
            }
        }
    }
}
