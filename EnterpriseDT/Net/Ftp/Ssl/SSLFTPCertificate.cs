using System;
using CertificateWrappers;

namespace EnterpriseDT.Net.Ftp.Ssl
{
	/// <summary>
	/// An X.509 certificate: the server's, one to validate it against, or the client's own.
	/// </summary>
	public class SSLFTPCertificate
	{
		private ConnectionCallbacks certificate;
		private string certFile;
		private string certFilePassword;
		private string keyFile;
		private string keyFilePassword;

		internal SSLFTPCertificate(ConnectionCallbacks certificate)
		{
			this.certificate = certificate;
		}

		/// <summary>
		/// Loads a certificate from a file (DER or PEM).
		/// </summary>
		public static SSLFTPCertificate CreateFromFile(string certFile)
		{
			SSLFTPCertificate cert = new SSLFTPCertificate(ConnectionCallbacks.FromFile(certFile));
			cert.certFile = certFile;
			return cert;
		}

		/// <summary>
		/// Loads a certificate, with its private key, from a password-protected file (PKCS#12).
		/// </summary>
		public static SSLFTPCertificate CreateFromFile(string certFile, string password)
		{
			if (password == null)
				return CreateFromFile(certFile);
			SSLFTPCertificate cert = new SSLFTPCertificate(ConnectionCallbacks.FromFileWithPassword(certFile, password));
			cert.certFile = certFile;
			cert.certFilePassword = password;
			return cert;
		}

		/// <summary>
		/// Associates the private key in a PEM file with this certificate.
		/// </summary>
		public void AssociatePrivateKey(string keyFile, string password)
		{
			certificate.LoadPrivateKey(keyFile, password);
			this.keyFile = keyFile;
			this.keyFilePassword = password;
		}

		/// <summary>
		/// The file the certificate was loaded from
		/// </summary>
		public string CertFile
		{
			get
			{
				return certFile;
			}
		}

		/// <summary>
		/// The password of the certificate's file
		/// </summary>
		public string CertFilePassword
		{
			get
			{
				return certFilePassword;
			}
		}

		/// <summary>
		/// The file the private key was loaded from
		/// </summary>
		public string KeyFile
		{
			get
			{
				return keyFile;
			}
		}

		/// <summary>
		/// The password of the private key's file
		/// </summary>
		public string KeyFilePassword
		{
			get
			{
				return keyFilePassword;
			}
		}

		internal ConnectionCallbacks Certificate
		{
			get
			{
				return certificate;
			}
		}

		/// <summary>
		/// Equal when both are the same certificate (serial number and issuer).
		/// </summary>
		public override bool Equals(object obj)
		{
			SSLFTPCertificate other = obj as SSLFTPCertificate;
			return other != null && certificate.Equals(other.certificate);
		}

		public override int GetHashCode()
		{
			return certificate.GetSerialNumber().GetHashCode();
		}

		public override string ToString()
		{
			return certificate.GetSubject();
		}
	}
}
