using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using EnterpriseDT.Util.Debug;


namespace EnterpriseDT.Mentalis.Security.Certificates
{
	/// <summary>
	/// Base class for all kinds of certificates.
	/// </summary>
	internal class Certificate : ICloneable, IDisposable
	{
		X509Certificate2 certificate;
		CertificateChain chain;
		Logger log = Logger.GetLogger("Certificate");

		public Certificate(X509Certificate2 certificate, bool duplicate)
		{
			// With duplicate set, only the DER bytes are copied, so the new object carries no
			// private key and the caller keeps ownership of the passed certificate. Without it
			// this instance shares the caller's object and disposes it in Dispose.
			if (duplicate)
				this.certificate = new X509Certificate2(certificate.RawData, (String)null, X509KeyStorageFlags.Exportable);
			else
				this.certificate = certificate;
		}
		public Certificate(IntPtr certificateHandle, bool duplicate)
			: this(new X509Certificate2(certificateHandle), duplicate)
		{
		}

		/// <summary>
		/// Creates a new instance of a Certificate object given a certificate file
		/// in CER format.
		/// </summary>
		/// <param name="cerFileName">The full path to the certificate file.</param>
		internal static Certificate CreateFromCerFile(string cerFileName)
		{
			X509Certificate2 x509 = new X509Certificate2(cerFileName, (string)null, X509KeyStorageFlags.Exportable);
			return new Certificate(x509, false);
		}

		internal static Certificate CreateFromCerFile(byte[] bytes)
		{
			X509Certificate2 x509 = new X509Certificate2(bytes, (string)null, X509KeyStorageFlags.Exportable);
			return new Certificate(x509, false);
		}

		/// <summary>
		/// Creates a new instance of a Certificate object given a certificate file
		/// in PEM format.
		/// </summary>
		/// <param name="pemFileName">The full path to the certificate file.</param>
		internal static Certificate CreateFromPemFile(string pemFileName)
		{
			string content = File.ReadAllText(pemFileName);
			// The text is turned back into bytes so the constructor can detect the PEM encoding
			// itself; the file is assumed to hold ASCII text.
			X509Certificate2 x509 = new X509Certificate2(Encoding.ASCII.GetBytes(content), (string)null, X509KeyStorageFlags.Exportable);

			return new Certificate(x509, false);
		}

		/// <summary>
		/// Creates a new instance of a Certificate object given a certificate file
		/// in PKCS12 format.
		/// </summary>
		/// <param name="pfxFileName">The full path to the certificate file.</param>
		/// <param name="pfxPassword">The password to the file.</param>
		internal static Certificate CreateFromPfxFile(string pfxFileName, string pfxPassword)
		{
			X509Certificate2 x509 = new X509Certificate2(pfxFileName, pfxPassword, X509KeyStorageFlags.Exportable);
			return new Certificate(x509, false);
		}

		/// <summary>
		/// Creates a new instance of a Certificate object given a certificate file
		/// in PKCS12 format.
		/// </summary>
		/// <param name="pfxFileName">The full path to the certificate file.</param>
		/// <param name="pfxPassword">The password to the file.</param>
		/// <param name="exportable">flag marking private keys as exportable</param>
		internal static Certificate CreateFromPfxFile(string pfxFileName, string pfxPassword, bool exportable)
		{
			// Without the export flag the key is loaded with default storage, and ToPfxFile or
			// ToPfxBuffer with private keys may then fail to export it.
			X509KeyStorageFlags f = exportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet;

			X509Certificate2 x509 = new X509Certificate2(pfxFileName, pfxPassword, f);
			return new Certificate(x509, false);
		}

		/// <summary>
		/// Creates a new instance of a Certificate object given a pfx buffer
		/// </summary>
		/// <param name="pfxBuffer">pfx file as a buffer of bytes</param>
		/// <param name="pfxPassword">The password to the file.</param>
		/// <param name="exportable">flag marking private keys as exportable</param>
		internal static Certificate CreateFromPfxFile(byte[] pfxBuffer, string pfxPassword, bool exportable)
		{
			X509KeyStorageFlags f = exportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet;

			X509Certificate2 x509 = new X509Certificate2(pfxBuffer, pfxPassword, f);
			return new Certificate(x509, false);
		}

		/// <summary>
		/// Read a PEM format private key from a file and associate it with this certificate
		/// </summary>
		/// <param name="pemFileName">pathname</param>
		/// <param name="password">password</param>
		internal void AssociateWithPrivateKey(string pemFileName, string password)
		{
			AssociateWithPrivateKey(pemFileName, password, false);
		}

		/// <summary>
		/// Read a PEM format private key from a file and associate it with this certificate
		/// </summary>
		/// <param name="pemFileName">pathname</param>
		/// <param name="password">password</param>
		/// <param name="exportable">flag marking private keys as exportable</param>
		internal void AssociateWithPrivateKey(string pemFileName, string password, bool exportable)
		{
			using (StreamReader sr = File.OpenText(pemFileName))
			{
				PemReader r = new PemReader(sr, new PasswordFinder(password));

				// The PEM must hold a key pair; a file whose first object is some other type makes
				// this cast throw.
				Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair kp = (Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)r.ReadObject();

				// Only RSA keys in CRT form are accepted, because the conversion to RSAParameters
				// below needs those parameters; a PEM holding any other key type fails here.
				if (!(kp.Private is RsaPrivateCrtKeyParameters))
					throw new Exception("Private key must be an RSA key");

				RSAParameters param = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)kp.Private);

				CspParameters csp = new CspParameters();
				// Each call gets a new random container name, so two keys imported into the
				// machine store never share or overwrite one container.
				csp.KeyContainerName = Guid.NewGuid().ToString();
				// The key goes into the machine key store rather than the current user's profile.
				csp.Flags = CspProviderFlags.UseMachineKeyStore;

				var rsa = new RSACryptoServiceProvider(csp);

				rsa.ImportParameters(param);

				// The certificate is rebuilt from its raw bytes so the imported RSA key can be
				// attached to a fresh object instead of to one that may already carry a key from a
				// PFX import.
				X509Certificate2 x509 = new X509Certificate2(certificate.RawData, (String)null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);

				x509.PrivateKey = rsa;

				// From here on every accessor, export and clone sees the new certificate and its
				// private key.
				certificate = x509;

				// This check runs after the field has been replaced, so on failure the instance
				// already holds the new certificate without a key.
				if (!certificate.HasPrivateKey)
					throw new Exception("Private key was not successfully associated with the certificate");
			}
		}

		private class PasswordFinder : IPasswordFinder
		{
			private readonly string password;

			public PasswordFinder(string password)
			{
				this.password = password;
			}

			public char[] GetPassword()
			{
				return password == null ? null : password.ToCharArray();
			}
		}

		/// <summary>
		/// Creates a new CertificateChain object that represents the chain of the
		/// current certification object.
		/// </summary>
		/// <returns>A new CertificateChain object that represents the chain of the
		/// current certification object.</returns>
		public CertificateChain GetCertificateChain()
		{
			// The chain is built once on first request and cached; later changes to this
			// certificate, such as attaching a key, do not rebuild it.
			if (chain == null)
				chain = new CertificateChain(this, null);

			return chain;
		}

		/// <summary>
		/// Retrieves the distinguished name of the current object.
		/// </summary>
		/// <returns>A DistinguishedName object that represents the current object's
		/// distinguished name.</returns>
		public DistinguishedName GetDistinguishedName()
		{
			return new DistinguishedName(certificate.SubjectName.Name);
		}

		/// <summary>
		/// Gets the effective date of the current object.
		/// </summary>
		/// <returns>A DateTime object that represents the current object's effective date.</returns>
		public DateTime GetEffectiveDate()
		{
			return certificate.NotBefore;
		}

		/// <summary>
		/// Gets the expiration date of the current object.
		/// </summary>
		/// <returns>A DateTime object that represents the current object's expiration date.</returns>
		public DateTime GetExpirationDate()
		{
			return certificate.NotAfter;
		}

		/// <summary>
		/// Gets the name of the certification authority that issued 
		/// the certificate.
		/// </summary>
		/// <returns>The name of the certification authority that issued the
		/// certificate.</returns>
		public string GetIssuerName()
		{
			return certificate.Issuer;
		}

		/// <summary>
		/// Gets the key algorithm information for the public key. 
		/// </summary>
		/// <returns>A String that contains the key algorithm information for the public key.</returns>
		public string GetKeyAlgorithm()
		{
			// This is the signature algorithm's friendly name, for example "sha256RSA", not the
			// public key's algorithm.
			return certificate.SignatureAlgorithm.FriendlyName;
		}

		/// <summary>
		/// Gets the key algorithm parameters for the public key.
		/// </summary>
		/// <returns>A byte array that contains the key algorithm parameters for the public key.</returns>
		public byte[] GetKeyAlgorithmParameters()
		{
			// For an RSA key the encoded parameters are usually a DER NULL, so the result is often
			// the two bytes 05 00.
			return certificate.PublicKey.EncodedParameters.RawData;
		}

		/// <summary>
		/// Gets the key algorithm parameters for the public key.
		/// </summary>
		/// <returns>A string that contains the key algorithm parameters for the public key.</returns>
		public string GetKeyAlgorithmParametersString()
		{
			return Convert.ToBase64String(GetKeyAlgorithmParameters());
		}

		/// <summary>
		/// Gets the name of the current certificate. 
		/// </summary>
		/// <returns>The name of the current certificate.</returns>
		public string GetName()
		{
			return certificate.Subject;
		}

		/// <summary>
		/// Gets the serial number of the certificate.
		/// </summary>
		/// <returns>The serial number of the certificate.</returns>
		public byte[] GetSerialNumber()
		{
			return certificate.GetSerialNumber();
		}

		/// <summary>
		/// Gets the serial number of the certificate.
		/// </summary>
		/// <returns>A string that contains the serial number of the certificate.</returns>
		public string GetSerialNumberString()
		{
			// The serial number as a hex string, while GetSerialNumber returns the bytes in
			// little-endian order, so the two list the bytes in opposite order.
			return certificate.SerialNumber;
		}

		/// <summary>
		/// Gets the private key of the certificate.
		/// </summary>
		/// <returns>An RSA object that contains the private key of the current certificate, or null if the current certificate has no RSA private key.</returns>
		public RSA PrivateKey
		{
			get
			{
				// Returns null when the certificate has no private key or the key is not RSA.
				return certificate.GetRSAPrivateKey();
			}
		}

		internal bool HasPrivateKey()
		{
			return certificate.HasPrivateKey;
		}

		/// <summary>
		/// Gets the public key of the certificate.
		/// </summary>
		/// <returns>An RSA object that contains the public key of the current certificate, or null if the current certificate has no RSA public key.</returns>
		public RSA PublicKey
		{
			get
			{
				return certificate.GetRSAPublicKey();
			}
		}

		/// <summary>
		/// Gets the certificate store that contains this stored certificate.
		/// </summary>
		/// <returns>The current store, or null if the certificate is not inside a store.</returns>
		public CertificateStore Store
		{
			get;
			internal set;
		}

		/// <summary>
		/// Converts the certificate to a Base64 string.
		/// </summary>
		/// <returns>A Base64 string that contains the certificate.</returns>
		public string ToBase64String()
		{
			return
				Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
		}

		#region ICloneable Members

		/// <summary>
		/// Creates a new object that is a copy of the current instance.
		/// </summary>
		/// <returns>A new object that is a copy of this instance.</returns>
		public object Clone()
		{
			// The copy shares the underlying certificate context but not the cached chain or the
			// store reference.
			return new Certificate(new X509Certificate2(certificate), false);
		}

		#endregion

		#region IDisposable Members
		/// <summary>
		/// Releases all resources held by this instance.
		/// </summary>
		public void Dispose()
		{
			// Disposing releases the wrapped certificate, which is also the object returned by
			// ToX509 and, when created without duplication, the caller's object.
			if (certificate != null)
				certificate.Dispose();
		}
		#endregion

		#region methods used by Certification
		internal void ToCerFile(string cerFilePath)
		{
			File.WriteAllBytes(cerFilePath, certificate.Export(X509ContentType.Cert));
		}

		internal byte[] ToPemBuffer()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("-----BEGIN CERTIFICATE-----");
			// The line breaks put 76 characters on each line, so a 1000-byte certificate gives
			// 1336 Base64 characters on 18 lines.
			sb.AppendLine(Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks));
			sb.AppendLine("-----END CERTIFICATE-----");

			return Encoding.ASCII.GetBytes(sb.ToString());

		}

		internal void ToPfxFile(string pfxFilePath, string password, bool withPrivateKeys, bool v)
		{
			// Without private keys only the DER certificate is written and the password has no
			// effect on the output.
			X509ContentType cType = withPrivateKeys ? X509ContentType.Pkcs12 : X509ContentType.Cert;
			var fileArray = certificate.Export(cType, password);
			File.WriteAllBytes(pfxFilePath, fileArray);
		}

		/// <summary>
		/// The live inner object is returned, not a copy, so disposing it also breaks this
		/// instance.
		/// </summary>
		internal X509Certificate2 ToX509()
		{
			return certificate;
		}

		internal byte[] ToPfxBuffer(string password, bool withPrivateKeys, bool v)
		{
			// Same rule as ToPfxFile: a false flag gives plain DER, which holds no key and uses no
			// password.
			X509ContentType cType = withPrivateKeys ? X509ContentType.Pkcs12 : X509ContentType.Cert;
			return certificate.Export(cType, password);
		}
		#endregion

		#region misc
		/// <summary>
		/// raw bytes of certificate
		/// </summary>
		internal byte[] GetRawCertData()
		{
			return certificate.RawData;
		}
		#endregion
	}
}
