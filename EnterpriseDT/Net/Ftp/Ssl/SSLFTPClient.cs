using System;
using System.IO;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Mentalis.Security.Ssl;
using CertificateValidation;
using CertificateWrappers;
using FlagUtilities;
using SecureFtpControl;
using SslConfiguration;

namespace EnterpriseDT.Net.Ftp.Ssl
{
	/// <summary>
	/// An FTP client that secures its connection with SSL/TLS: explicitly (AUTH TLS) or
	/// implicitly (TLS from the start).
	/// </summary>
	public class SSLFTPClient : ExFTPClient
	{
		private static Logger sslLog = Logger.GetLogger("SSLFTPClient");

		private SecureFTPCompatibilityFlags serverCompatibility = SecureFTPCompatibilityFlags.Standard;
		private SecureFTPServerValidationType serverValidation = SecureFTPServerValidationType.None;
		private SSLFTPCertificate serverValidationCertificate = null;
		private SSLFTPCertificate clientCertificate = null;
		private SSLFTPSSLVersion minSSLVersion = SSLFTPSSLVersion.TLS12;
		private SSLFTPSSLVersion maxSSLVersion = SSLFTPSSLVersion.TLS13;
		private SSLFTPCipherSuite cipherSuites = SSLFTPCipherSuite.SECURE_CIPHERS;
		private string serverCommonName = null;
		private bool allowCustomDHGroups = false;
		private bool useSessionResumption = true;
		private bool sessionResumptionRequiresExtendedMasterSecret = true;
		private bool useClientHelloExtension = true;
		private bool isImplicitFTPS = false;
		/// <summary>
		/// The settings the control socket holds (and its data channels copy); Auth sets their
		/// protocol before the handshake.
		/// </summary>
		private ConnectionInfo connectionInfo;

		public SSLFTPClient() : base()
		{
		}

		/// <summary>
		/// The part of Connect after ExFTPClient's licence check: connects through an
		/// SslFtpControlSocket, which secures an implicit FTPS connection before the server's
		/// greeting is read.
		/// </summary>
		internal override void ConnectAfterLicenseCheck()
		{
			ControlConnectionAssert(false);
			if (RemoteHost == null)
				throw new FTPException("RemoteHost not set.");
			if (RemotePort < 0)
				RemotePort = isImplicitFTPS ? 990 : 21;
			sslLog.Debug("Connecting to " + RemoteHost + ":" + RemotePort + (isImplicitFTPS ? " (implicit FTPS)" : ""));
			connectionInfo = CreateConnectionInfo(minSSLVersion, maxSSLVersion);
			SslFtpControlSocket control = new SslFtpControlSocket(isImplicitFTPS, socks, ProxySettings,
				connectionInfo, RemoteHost, RemotePort, Timeout, serverCompatibility, ControlEncoding, logTag);
			control.ForceConnectModeExtensions = ForceConnectModeExtensions;
			c = control;
			InternalConnect();
		}

		/// <summary>
		/// Builds the TLS settings from this client's properties, with the protocol versions
		/// from min to max.
		/// </summary>
		private ConnectionInfo CreateConnectionInfo(SSLFTPSSLVersion min, SSLFTPSSLVersion max)
		{
			CredentialVerification verification;
			switch (serverValidation)
			{
				case SecureFTPServerValidationType.Automatic:
					verification = CredentialVerification.Auto;
					break;
				case SecureFTPServerValidationType.AutomaticNoNameCheck:
					verification = CredentialVerification.AutoWithoutCName;
					break;
				case SecureFTPServerValidationType.Callback:
					verification = CredentialVerification.Manual;
					break;
				default:
					verification = CredentialVerification.None;
					break;
			}
			SecurityFlags flags = SecurityFlags.Default;
			if (allowCustomDHGroups)
				flags |= SecurityFlags.AllowCustomDHGroups;
			if (!useSessionResumption)
				flags |= SecurityFlags.DisableSessionResumption;
			if (!sessionResumptionRequiresExtendedMasterSecret)
				flags |= SecurityFlags.DisableExtendedMasterSecretSessionResumption;
			// the name checked against the server's certificate: the server's own unless set
			string serverName = serverCommonName != null ? serverCommonName : RemoteHost;
			ConnectionInfo info = new ConnectionInfo(GetSecureProtocol(min, max),
				clientCertificate != null ? clientCertificate.Certificate : null, ConnectionEnd.Client,
				verification, new CertVerifyHandler(OnVerifyServer), serverName, flags,
				(SslAlgorithms) (int) cipherSuites, null, useSessionResumption);
			if (serverValidationCertificate != null)
				info.SetClientCertificates(serverValidationCertificate.Certificate);
			return info;
		}

		/// <summary>
		/// The protocol flags from min to max (DETECT: TLS 1.0 as minimum, TLS 1.3 as maximum).
		/// </summary>
		private static SecureProtocol GetSecureProtocol(SSLFTPSSLVersion min, SSLFTPSSLVersion max)
		{
			if (min == SSLFTPSSLVersion.DETECT)
				min = SSLFTPSSLVersion.TLS1;
			if (max == SSLFTPSSLVersion.DETECT)
				max = SSLFTPSSLVersion.TLS13;
			if (min > max)
				throw new SSLFTPException("Minimum SSL version {0} cannot be greater than maximum version {1}.", min, max);
			SecureProtocol protocol = SecureProtocol.None;
			if (min <= SSLFTPSSLVersion.TLS1 && max >= SSLFTPSSLVersion.TLS1)
				protocol |= SecureProtocol.Tls1;
			if (min <= SSLFTPSSLVersion.TLS11 && max >= SSLFTPSSLVersion.TLS11)
				protocol |= SecureProtocol.Tls11;
			if (min <= SSLFTPSSLVersion.TLS12 && max >= SSLFTPSSLVersion.TLS12)
				protocol |= SecureProtocol.Tls12;
			if (max >= SSLFTPSSLVersion.TLS13)
				protocol |= SecureProtocol.Tls13;
			return protocol;
		}

		/// <summary>
		/// Server validation by callback: the ValidatingServer handler decides.
		/// </summary>
		private void OnVerifyServer(SecureSocket socket, ConnectionCallbacks remote, CertificateVerifier chain,
			EnabledFlag result, CertificateStatus status)
		{
			ServerValidationEventArgs e = new ServerValidationEventArgs();
			if (ValidatingServer != null)
				ValidatingServer(this, e);
			result.SetEnabled(e.IsValid);
		}

		private SslFtpControlSocket SslControl
		{
			get
			{
				return (SslFtpControlSocket) c;
			}
		}

		/// <summary>
		/// Secures an implicit FTPS connection's data channel: PBSZ 0 and PROT P.
		/// </summary>
		public void Auth()
		{
			Pbsz(0);
			Prot(SSLFTPDataProtectionType.Private);
		}

		/// <summary>
		/// Secures the control channel (AUTH TLS) with a protocol from min to max and, if
		/// protectData, the data channel (PBSZ 0, PROT P).
		/// </summary>
		public void Auth(SSLFTPSSLVersion min, SSLFTPSSLVersion max, bool protectData)
		{
			ControlConnectionAssert(true);
			connectionInfo.Protocol = GetSecureProtocol(min, max);
			FTPReply reply = c.SendCommand("AUTH TLS");
			lastReply = c.ValidateReply(reply, new string[] { "234" });
			SslControl.StartControlHandshake();
			sslLog.Debug("Control channel secured");
			if (protectData)
				Auth();
		}

		/// <summary>
		/// Sends PBSZ (protection buffer size, 0 for TLS).
		/// </summary>
		public void Pbsz(int size)
		{
			ControlConnectionAssert(true);
			FTPReply reply = c.SendCommand("PBSZ " + size);
			lastReply = c.ValidateReply(reply, new string[] { "200" });
		}

		/// <summary>
		/// Sends PROT: Private secures the data channels that follow, Clear leaves them plaintext.
		/// </summary>
		public void Prot(SSLFTPDataProtectionType type)
		{
			ControlConnectionAssert(true);
			FTPReply reply = c.SendCommand(type == SSLFTPDataProtectionType.Private ? "PROT P" : "PROT C");
			lastReply = c.ValidateReply(reply, new string[] { "200" });
			// the data sockets are secured when the control socket says so
			SslControl.SetControlSecured(type == SSLFTPDataProtectionType.Private);
		}

		/// <summary>
		/// Sends CCC, then shuts SSL down on the control channel, which goes on in plaintext.
		/// </summary>
		public void ClearControlChannel()
		{
			ControlConnectionAssert(true);
			FTPReply reply = c.SendCommand("CCC");
			lastReply = c.ValidateReply(reply, new string[] { "200" });
			SslControl.SetSecureMode((serverCompatibility & SecureFTPCompatibilityFlags.SSLDisableControlWaitOnShutdownSSL) == 0);
			SslControl.ResetSecureSession();
			sslLog.Debug("Control channel now in plaintext");
		}

		/// <summary>
		/// Occurs when the server's certificate is to be validated (ServerValidation Callback).
		/// </summary>
		public event ServerValidationHandler ValidatingServer;

		public SecureFTPCompatibilityFlags ServerCompatibility
		{
			get { return serverCompatibility; }
			set { serverCompatibility = value; }
		}

		public SecureFTPServerValidationType ServerValidation
		{
			get { return serverValidation; }
			set { serverValidation = value; }
		}

		/// <summary>
		/// The certificate the server's must match (for a self-signed server certificate)
		/// </summary>
		public SSLFTPCertificate ServerValidationCertificate
		{
			get { return serverValidationCertificate; }
			set { serverValidationCertificate = value; }
		}

		/// <summary>
		/// The certificate presented to the server if it asks for one
		/// </summary>
		public SSLFTPCertificate ClientCertificate
		{
			get { return clientCertificate; }
			set { clientCertificate = value; }
		}

		/// <summary>
		/// The server's certificate (null until the connection is secured)
		/// </summary>
		public SSLFTPCertificate ServerCertificate
		{
			get
			{
				if (c == null || !SslControl.GetHandshakeComplete())
					return null;
				return SslControl.GetServerCertificate();
			}
		}

		public SSLFTPSSLVersion MinSSLVersion
		{
			get { return minSSLVersion; }
			set { minSSLVersion = value; }
		}

		public SSLFTPSSLVersion MaxSSLVersion
		{
			get { return maxSSLVersion; }
			set { maxSSLVersion = value; }
		}

		public SSLFTPCipherSuite CipherSuites
		{
			get { return cipherSuites; }
			set { cipherSuites = value; }
		}

		/// <summary>
		/// The name checked against the server's certificate (null: RemoteHost)
		/// </summary>
		public string ServerCommonName
		{
			get { return serverCommonName; }
			set { serverCommonName = value; }
		}

		public bool AllowCustomDHGroups
		{
			get { return allowCustomDHGroups; }
			set { allowCustomDHGroups = value; }
		}

		public bool UseSessionResumption
		{
			get { return useSessionResumption; }
			set { useSessionResumption = value; }
		}

		public bool SessionResumptionRequiresExtendedMasterSecret
		{
			get { return sessionResumptionRequiresExtendedMasterSecret; }
			set { sessionResumptionRequiresExtendedMasterSecret = value; }
		}

		public bool UseClientHelloExtension
		{
			get { return useClientHelloExtension; }
			set { useClientHelloExtension = value; }
		}

		/// <summary>
		/// Whether Connect secures the connection at once (implicit FTPS)
		/// </summary>
		public bool IsImplicitFTPS
		{
			set { isImplicitFTPS = value; }
		}

		/// <summary>
		/// Whether the control channel is secured
		/// </summary>
		public bool IsControlChannelSecure
		{
			get { return c != null && SslControl.GetHandshakeComplete(); }
		}
	}
}
