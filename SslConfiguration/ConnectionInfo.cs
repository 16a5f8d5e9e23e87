/*
 * Gathers the settings for one secure connection behind plain getters and setters: protocol,
 * certificate callbacks, which end of the connection this is, verification mode, server name,
 * security flags, algorithms, options, resumption and a session cache. The shorter constructors
 * all funnel into the ten-argument one. That constructor routes each value through its property or
 * setter, so the algorithm mask is normalised the same way as on later updates. No setter checks
 * its input, and reference values may be null. Clone builds a new instance from the current
 * values, then copies the fields the constructor doesn't take, sharing references rather than
 * copying the objects behind them.
 */
using System;
using System.Buffers;
using EnterpriseDT.Mentalis.Security.Ssl;

namespace SslConfiguration
{
    /// <summary>
    /// Holds the settings of a secure connection.
    /// </summary>
    internal class ConnectionInfo : ICloneable
    {
        private EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol protocol;
        private CertificateWrappers.ConnectionCallbacks certificate;
        /// <summary>
        /// Not a constructor argument; stays null until SetClientCertificates is called, and Clone
        /// copies it explicitly.
        /// </summary>
        private CertificateWrappers.ConnectionCallbacks clientCertificates = null;
        private EnterpriseDT.Mentalis.Security.Ssl.ConnectionEnd connectionEnd;
        private EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification credentialVerification;
        private CertVerifyHandler clientCertificateList;
        private ProtocolOptions protocolOptions;
        private string serverName;
        /// <summary>
        /// Also outside the constructor; stays null until SetApplicationProtocol assigns it, which
        /// Clone does for the copy.
        /// </summary>
        private string applicationProtocol = null;
        private EnterpriseDT.Mentalis.Security.Ssl.SecurityFlags securityFlags;
        /// <summary>
        /// Once assigned, always carries the NULL_COMPRESSION flag, because SetSslAlgorithms ORs it
        /// in.
        /// </summary>
        private EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms sslAlgorithms;
        private bool sessionResumptionEnabled;
        /// <summary>
        /// Each instance starts with its own empty cache, but SetSessionCache and Clone can make
        /// several instances hold one cache, so sessions added through one are seen by all.
        /// </summary>
        private EnterpriseDT.Mentalis.Security.Ssl.SSLSessionCache sessionCache = new EnterpriseDT.Mentalis.Security.Ssl.SSLSessionCache();
        /// <summary>
        /// Null until SetHandshakeState assigns a value; Clone hands the same object to the copy.
        /// </summary>
        private HandshakeState handshakeState = null;
        /// <summary>
        /// Fixed initial list with no setter, but the getter returns this same array, so a caller
        /// writing into it changes this instance's values.
        /// </summary>
        private int[] cipherSuiteIds = new int[] { 23, 24, 25 };
        private byte[] compressionMethods = new byte[] { 0, 1, 2 };

        /// <summary>
        /// Every value goes through its property or setter, so SetSslAlgorithms adds
        /// NULL_COMPRESSION here too; clientCertificates and applicationProtocol stay null.
        /// </summary>
        public ConnectionInfo(EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol protocol, CertificateWrappers.ConnectionCallbacks certificate, EnterpriseDT.Mentalis.Security.Ssl.ConnectionEnd connectionEnd, EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification verification, CertVerifyHandler clientCertificateList, string serverName, EnterpriseDT.Mentalis.Security.Ssl.SecurityFlags securityFlags, EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms algorithms, ProtocolOptions protocolOptions, bool sessionResumption)
        {
            this.Protocol = protocol;
            this.Certificate = certificate;
            this.SetConnectionEnd(connectionEnd);
            this.SetCredentialVerification(verification);
            this.SetClientCertificateList(clientCertificateList);
            this.SetServerName(serverName);
            this.SetSecurityFlags(securityFlags);
            this.SetSslAlgorithms(algorithms);
            this.SetProtocolOptions(protocolOptions);
            this.SetSessionResumptionEnabled(sessionResumption);
            this.SetHandshakeState(null);
        }

        /// <summary>
        /// Takes the protocol, certificate callbacks and connection end, and defaults the rest:
        /// CredentialVerification.None, no client certificate list, server name or protocol
        /// options, SecurityFlags.Default, ALL_CIPHERS, and session resumption off.
        /// </summary>
        public ConnectionInfo(EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol protocol, CertificateWrappers.ConnectionCallbacks certificate, EnterpriseDT.Mentalis.Security.Ssl.ConnectionEnd connectionEnd) : this(protocol, certificate, connectionEnd, EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.None, null, null, EnterpriseDT.Mentalis.Security.Ssl.SecurityFlags.Default, EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.ALL_CIPHERS, null, false)
        {
        }

        /// <summary>
        /// Same defaults as above, plus no certificate callbacks and the client end.
        /// </summary>
        public ConnectionInfo(EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol protocol) : this(protocol, null, EnterpriseDT.Mentalis.Security.Ssl.ConnectionEnd.Client, EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification.None, null, null, EnterpriseDT.Mentalis.Security.Ssl.SecurityFlags.Default, EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.ALL_CIPHERS, null, false)
        {
        }

        public EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol Protocol
        {
            get
            {
                return this.protocol;
            }

            set
            {
                this.protocol = value;
            }
        }

        public CertificateWrappers.ConnectionCallbacks Certificate
        {
            get
            {
                return this.certificate;
            }

            set
            {
                this.certificate = value;
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public CertificateWrappers.ConnectionCallbacks GetClientCertificates()
        {
            return this.clientCertificates;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetClientCertificates(CertificateWrappers.ConnectionCallbacks value)
        {
            clientCertificates = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public EnterpriseDT.Mentalis.Security.Ssl.ConnectionEnd GetConnectionEnd()
        {
            return this.connectionEnd;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetConnectionEnd(EnterpriseDT.Mentalis.Security.Ssl.ConnectionEnd value)
        {
            connectionEnd = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification GetCredentialVerification()
        {
            return this.credentialVerification;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetCredentialVerification(EnterpriseDT.Mentalis.Security.Ssl.CredentialVerification value)
        {
            credentialVerification = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public CertVerifyHandler GetClientCertificateList()
        {
            return this.clientCertificateList;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetClientCertificateList(CertVerifyHandler value)
        {
            clientCertificateList = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public ProtocolOptions GetProtocolOptions()
        {
            return this.protocolOptions;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetProtocolOptions(ProtocolOptions value)
        {
            protocolOptions = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal HandshakeState GetHandshakeState()
        {
            return this.handshakeState;
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal void SetHandshakeState(HandshakeState value)
        {
            handshakeState = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetServerName()
        {
            return this.serverName;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetServerName(string value)
        {
            serverName = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetApplicationProtocol()
        {
            return this.applicationProtocol;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetApplicationProtocol(string value)
        {
            applicationProtocol = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public EnterpriseDT.Mentalis.Security.Ssl.SecurityFlags GetSecurityFlags()
        {
            return this.securityFlags;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetSecurityFlags(EnterpriseDT.Mentalis.Security.Ssl.SecurityFlags value)
        {
            securityFlags = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms GetSslAlgorithms()
        {
            return this.sslAlgorithms;
        }

        /// <summary>
        /// Example: passing ALL_CIPHERS stores ALL_CIPHERS | NULL_COMPRESSION, and a mask already
        /// holding that flag is unchanged, so this setter can never clear it.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void SetSslAlgorithms(EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms value)
        {
            sslAlgorithms = value | EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.NULL_COMPRESSION;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsSessionResumptionEnabled()
        {
            return this.sessionResumptionEnabled;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetSessionResumptionEnabled(bool value)
        {
            sessionResumptionEnabled = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int[] GetCipherSuiteIds()
        {
            return this.cipherSuiteIds;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public byte[] GetCompressionMethods()
        {
            return this.compressionMethods;
        }

        /// <summary>
        /// Returns the live cache, not a snapshot, so callers work on the same entries this
        /// connection uses.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public EnterpriseDT.Mentalis.Security.Ssl.SSLSessionCache GetSessionCache()
        {
            return this.sessionCache;
        }

        /// <summary>
        /// Replaces the reference only; the previous cache is neither merged into the new one nor
        /// cleared.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void SetSessionCache(EnterpriseDT.Mentalis.Security.Ssl.SSLSessionCache value)
        {
            sessionCache = value;
        }

        /// <summary>
        /// The new instance's constructor creates a fresh session cache, which SetSessionCache then
        /// replaces with this one's, so both connections use one cache. Certificate callbacks,
        /// protocol options and handshake state are shared the same way. The algorithm mask passes
        /// through SetSslAlgorithms again, where ORing NULL_COMPRESSION a second time changes
        /// nothing. The cipher-suite and compression arrays come from the field initializers, not
        /// from this instance.
        /// </summary>
        public object Clone()
        {
            ConnectionInfo clone;
            clone = new ConnectionInfo(this.Protocol, this.Certificate, this.GetConnectionEnd(), this.GetCredentialVerification(), this.GetClientCertificateList(), this.GetServerName(), this.GetSecurityFlags(), this.GetSslAlgorithms(), this.GetProtocolOptions(), this.IsSessionResumptionEnabled());
            // Set after construction because the constructor resets handshake state to null.
            clone.SetHandshakeState(this.GetHandshakeState());
            clone.SetClientCertificates(this.GetClientCertificates());
            clone.SetSessionCache(this.GetSessionCache());
            clone.SetApplicationProtocol(this.GetApplicationProtocol());
            return clone;
        }
    }
}
