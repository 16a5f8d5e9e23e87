using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using EnterpriseDT.Util.Debug;
using CertificateValidation;
using CertificateWrappers;
using Tls.Sockets;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// The TLS client's authentication: checks the server's certificate with the connection's
	/// settings and presents the client certificate they hold.
	/// </summary>
	internal class NorremexTlsAuthentication : TlsAuthentication
	{
		private static Logger log = Logger.GetLogger("NorremexTlsAuthentication");

		private SocketController controller;
		private BcTlsCrypto crypto;
		private TlsContext context;

		public NorremexTlsAuthentication(SocketController controller, BcTlsCrypto crypto)
		{
			this.controller = controller;
			this.crypto = crypto;
		}

		/// <summary>
		/// The client's context, set when the client is initialised
		/// </summary>
		public TlsContext Context
		{
			get
			{
				return context;
			}
			set
			{
				context = value;
			}
		}

		/// <summary>
		/// Hands the server's certificate to the controller and validates it; an SslHandshakeException
		/// refuses it.
		/// </summary>
		public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
		{
			Certificate chain = serverCertificate.Certificate;
			if (chain == null || chain.IsEmpty)
				throw new TlsFatalAlert(AlertDescription.bad_certificate);
			ConnectionCallbacks certificate = ConnectionCallbacks.FromBytes(chain.GetCertificateAt(0).GetEncoded());
			controller.SetConnectionCallbacks(certificate);
			log.Debug("Server certificate: {0}", certificate.GetSubject());
			certificate.GetChainValidator().ValidateServerCertificate(certificate, controller.Transport(), controller.ConnectionInfo(), false);
		}

		/// <summary>
		/// Signs with the certificate in the connection's settings (null if there is none or it
		/// has no private key).
		/// </summary>
		public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
		{
			ConnectionCallbacks certificate = controller.ConnectionInfo().Certificate;
			if (certificate == null || !certificate.HasPrivateKey())
			{
				log.Debug("No client certificate to present");
				return null;
			}
			CertificateEntry[] entries = new CertificateEntry[] {
				new CertificateEntry(new BcTlsCertificate(crypto, certificate.GetRawData()), null) };
			Certificate tlsCertificate = new Certificate(certificateRequest.GetCertificateRequestContext(), entries);
			AsymmetricKeyParameter privateKey = DotNetUtilities.GetRsaKeyPair(certificate.GetRsaPrivateKey()).Private;
			SignatureAndHashAlgorithm algorithm = null;
			IList<SignatureAndHashAlgorithm> algorithms = certificateRequest.SupportedSignatureAlgorithms;
			if (TlsUtilities.IsTlsV13(context))
				algorithm = SignatureAndHashAlgorithm.rsa_pss_rsae_sha256;
			else if (algorithms != null)
			{
				foreach (SignatureAndHashAlgorithm a in algorithms)
				{
					if (a.Signature == SignatureAlgorithm.rsa)
					{
						algorithm = a;
						break;
					}
				}
			}
			log.Debug("Presenting client certificate {0}", certificate.GetSubject());
			return new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(context), crypto, privateKey,
				tlsCertificate, algorithm);
		}
	}
}
