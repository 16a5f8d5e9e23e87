using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssl;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// FTPS through SecureFTPConnection against the loopback vsftpd (explicit and implicit),
	/// starting behind the licence check with the steps Connect takes after it.
	/// </summary>
	public class FtpsTests
	{
		private static void PutGetDelete(SecureFTPConnection conn)
		{
			string name = "ftps-" + Guid.NewGuid().ToString("N") + ".bin";
			byte[] data = new byte[100000];
			new Random(5).NextBytes(data);
			conn.UploadByteArray(data, name);
			try
			{
				Assert.Contains(name, conn.GetFiles());
				Assert.Equal(data, conn.DownloadByteArray(name));
			}
			finally
			{
				conn.DeleteFile(name);
			}
		}

		[Fact]
		public void ConnectIsRefusedByTheLicenceCheckBeforeAnySocketOpens()
		{
			var listener = new TcpListener(IPAddress.Parse(TestServers.Host), 0);
			listener.Start();
			try
			{
				var conn = FtpsTestSupport.NewConnection(FileTransferProtocol.FTPSImplicit,
					((IPEndPoint) listener.LocalEndpoint).Port);
				Assert.Throws<EnterpriseDT.Util.License.NORREMEXLicenseException>(() => conn.Connect());
				Assert.Throws<EnterpriseDT.Util.License.NORREMEXLicenseException>(() => conn.ActiveClient.Connect());
				Assert.False(listener.Pending());
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void VersionAndCipherSuiteChoicesReachTheTlsSettings()
		{
			var conn = new SecureFTPConnection();
			conn.MaxSSLVersion = SSLFTPSSLVersion.TLS12;
#pragma warning disable SYSLIB0014
			Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
#pragma warning restore SYSLIB0014
			// the client hands its suites to the TLS layer as SslAlgorithms bits
			int[] codes = CipherSuiteLookup.CipherSuiteConverter.ToCipherSuiteCodes(
				(EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms)(int)(SSLFTPCipherSuite.DHE_RSA_AES_128_SHA | SSLFTPCipherSuite.DHE_RSA_AES_256_SHA));
			Assert.Equal(new[] { Org.BouncyCastle.Tls.CipherSuite.TLS_DHE_RSA_WITH_AES_128_CBC_SHA, Org.BouncyCastle.Tls.CipherSuite.TLS_DHE_RSA_WITH_AES_256_CBC_SHA }, codes);
		}

		[Fact]
		public void ExplicitPutGetAndListingWithProtectedData()
		{
			var conn = FtpsTestSupport.Connect(FtpsTestSupport.NewConnection(FileTransferProtocol.FTPSExplicit, TestServers.FtpPort));
			try
			{
				Assert.True(conn.IsControlChannelSecure);
				Assert.NotNull(conn.ServerCertificate);
				PutGetDelete(conn);
			}
			finally
			{
				conn.Close();
			}
		}

		[Fact]
		public void ActiveModeTransferWithProtectedData()
		{
			var conn = FtpsTestSupport.NewConnection(FileTransferProtocol.FTPSExplicit, TestServers.FtpPort);
			conn.ConnectMode = FTPConnectMode.ACTIVE;
			FtpsTestSupport.Connect(conn);
			try
			{
				PutGetDelete(conn);
			}
			finally
			{
				conn.Close();
			}
		}

		[Fact]
		public void ImplicitPutGetAndListingWithProtectedData()
		{
			var conn = FtpsTestSupport.Connect(FtpsTestSupport.NewConnection(FileTransferProtocol.FTPSImplicit, TestServers.ImplicitFtpsPort));
			try
			{
				Assert.True(conn.IsControlChannelSecure);
				PutGetDelete(conn);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>UseUnencryptedData: AUTH TLS without PBSZ/PROT, so the data goes in plaintext</summary>
		[Fact]
		public void ExplicitWithUnencryptedData()
		{
			var conn = FtpsTestSupport.NewConnection(FileTransferProtocol.FTPSExplicit, TestServers.FtpPort);
			conn.UseUnencryptedData = true;
			FtpsTestSupport.Connect(conn);
			try
			{
				Assert.True(conn.IsControlChannelSecure);
				PutGetDelete(conn);
			}
			finally
			{
				conn.Close();
			}
		}

		[Fact]
		public void AutomaticValidationAgainstTrustedCertificate()
		{
			var conn = FtpsTestSupport.NewConnection(FileTransferProtocol.FTPSExplicit, TestServers.FtpPort);
			conn.ServerValidation = SecureFTPServerValidationType.Automatic;
			conn.ServerValidationCertificate = SSLFTPCertificate.CreateFromFile(FtpsTestSupport.ServerCertFile);
			FtpsTestSupport.Connect(conn);
			try
			{
				Assert.Equal(conn.ServerValidationCertificate, conn.ServerCertificate);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>Implicit FTPS: the handshake at connect refuses the server</summary>
		[Fact]
		public void ServerCertificateThatFailsValidationIsRefused()
		{
			string other = FtpsTestSupport.WriteUntrustedCertificate();
			var conn = FtpsTestSupport.NewConnection(FileTransferProtocol.FTPSImplicit, TestServers.ImplicitFtpsPort);
			conn.ServerValidation = SecureFTPServerValidationType.Automatic;
			conn.ServerValidationCertificate = SSLFTPCertificate.CreateFromFile(other);
			try
			{
				var ex = Assert.Throws<SSLFTPException>(() => FtpsTestSupport.Connect(conn));
				Assert.Contains("could not be verified", ex.Message);
				Assert.False(conn.IsConnected);
			}
			finally
			{
				File.Delete(other);
			}
		}

		/// <summary>
		/// A scripted server sees the given client certificate (PKCS#12) in the handshake that
		/// AUTH TLS starts.
		/// </summary>
		[Fact]
		public void ClientCertificateIsPresented()
		{
			string pfx = Path.Combine(Path.GetTempPath(), "ftps-client-" + Guid.NewGuid().ToString("N") + ".pfx");
			using (RSA key = RSA.Create(2048))
			{
				var request = new CertificateRequest("CN=ftps-test-client", key, HashAlgorithmName.SHA256,
					RSASignaturePadding.Pkcs1);
				using (var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
					File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pkcs12, "pfx-pass"));
			}
			var listener = new TcpListener(IPAddress.Parse(TestServers.Host), 0);
			listener.Start();
			var server = Task.Run(() =>
			{
				using (TcpClient tcp = listener.AcceptTcpClient())
				{
					SslStream tls = FtpsTestSupport.AcceptAuthTls(tcp.GetStream(), true);
					string subject = tls.RemoteCertificate == null ? "none" : tls.RemoteCertificate.Subject;
					Assert.Equal("PBSZ 0", FtpsTestSupport.ReadLine(tls));
					FtpsTestSupport.WriteLine(tls, "200 PBSZ ok");
					Assert.Equal("PROT P", FtpsTestSupport.ReadLine(tls));
					FtpsTestSupport.WriteLine(tls, "200 client " + subject);
				}
			});
			var conn = FtpsTestSupport.NewConnection(FileTransferProtocol.FTPSExplicit, ((IPEndPoint) listener.LocalEndpoint).Port);
			conn.ClientCertificate = SSLFTPCertificate.CreateFromFile(pfx, "pfx-pass");
			try
			{
				((SSLFTPClient) conn.ActiveClient).ConnectAfterLicenseCheck();
				conn.SecureConnection();
				Assert.Equal("client CN=ftps-test-client", conn.LastValidReply.ReplyText);
				server.Wait();
			}
			finally
			{
				listener.Stop();
				File.Delete(pfx);
			}
		}
	}
}
