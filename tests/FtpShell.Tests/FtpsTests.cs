using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssl;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// FTPS through SSLFTPClient against the loopback vsftpd (explicit and implicit), starting
	/// behind the licence check with the steps Connect takes after it.
	/// </summary>
	public class FtpsTests
	{
		private static string ServerCertFile => Path.Combine(TestServers.RunDir, "vsftpd.pem");

		private static SSLFTPClient NewClient(int port, bool implicitFtps)
		{
			var client = new SSLFTPClient();
			client.RemoteHost = TestServers.Host;
			client.RemotePort = port;
			client.Timeout = 20000;
			client.ConnectMode = FTPConnectMode.PASV;
			client.IsImplicitFTPS = implicitFtps;
			return client;
		}

		/// <summary>Explicit FTPS: AUTH TLS, then login</summary>
		private static SSLFTPClient ConnectExplicit(SSLFTPClient client, bool protectData)
		{
			client.ConnectAfterLicenseCheck();
			client.Auth(SSLFTPSSLVersion.TLS12, SSLFTPSSLVersion.TLS13, protectData);
			client.Login(TestServers.User, TestServers.Password);
			return client;
		}

		private static void PutGetDelete(SSLFTPClient client)
		{
			string name = "ftps-" + Guid.NewGuid().ToString("N") + ".bin";
			byte[] data = new byte[100000];
			new Random(5).NextBytes(data);
			client.Put(data, name);
			try
			{
				Assert.Contains(name, client.Dir());
				Assert.Equal(data, client.Get(name));
			}
			finally
			{
				client.Delete(name);
			}
		}

		[Fact]
		public void ConnectIsRefusedByTheLicenceCheckBeforeAnySocketOpens()
		{
			var listener = new TcpListener(IPAddress.Parse(TestServers.Host), 0);
			listener.Start();
			try
			{
				var client = NewClient(((IPEndPoint) listener.LocalEndpoint).Port, true);
				Assert.Throws<EnterpriseDT.Util.License.NORREMEXLicenseException>(() => client.Connect());
				Assert.False(listener.Pending());
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void ExplicitPutGetAndListingWithProtectedData()
		{
			var client = ConnectExplicit(NewClient(TestServers.FtpPort, false), true);
			try
			{
				Assert.True(client.IsControlChannelSecure);
				Assert.NotNull(client.ServerCertificate);
				PutGetDelete(client);
			}
			finally
			{
				client.Quit();
			}
		}

		[Fact]
		public void ActiveModeTransferWithProtectedData()
		{
			var client = NewClient(TestServers.FtpPort, false);
			client.ConnectMode = FTPConnectMode.ACTIVE;
			ConnectExplicit(client, true);
			try
			{
				PutGetDelete(client);
			}
			finally
			{
				client.Quit();
			}
		}

		[Fact]
		public void ImplicitListingWithProtectedData()
		{
			var client = NewClient(TestServers.ImplicitFtpsPort, true);
			client.ConnectAfterLicenseCheck();
			try
			{
				Assert.True(client.IsControlChannelSecure);
				client.Auth();
				client.Login(TestServers.User, TestServers.Password);
				Assert.NotNull(client.Dir());
			}
			finally
			{
				client.Quit();
			}
		}

		[Fact]
		public void ProtClearThenTransfer()
		{
			var client = ConnectExplicit(NewClient(TestServers.FtpPort, false), true);
			try
			{
				client.Prot(SSLFTPDataProtectionType.Clear);
				PutGetDelete(client);
			}
			finally
			{
				client.Quit();
			}
		}

		[Fact]
		public void AutomaticValidationAgainstTrustedCertificate()
		{
			var client = NewClient(TestServers.FtpPort, false);
			client.ServerValidation = SecureFTPServerValidationType.Automatic;
			client.ServerValidationCertificate = SSLFTPCertificate.CreateFromFile(ServerCertFile);
			ConnectExplicit(client, true);
			try
			{
				Assert.Equal(client.ServerValidationCertificate, client.ServerCertificate);
			}
			finally
			{
				client.Quit();
			}
		}

		[Fact]
		public void ServerCertificateThatFailsValidationIsRefused()
		{
			string other = Path.Combine(Path.GetTempPath(), "ftps-other-" + Guid.NewGuid().ToString("N") + ".cer");
			using (RSA key = RSA.Create(2048))
			{
				var request = new CertificateRequest("CN=" + TestServers.Host, key, HashAlgorithmName.SHA256,
					RSASignaturePadding.Pkcs1);
				using (var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
					File.WriteAllBytes(other, cert.Export(X509ContentType.Cert));
			}
			var client = NewClient(TestServers.FtpPort, false);
			client.ServerValidation = SecureFTPServerValidationType.Automatic;
			client.ServerValidationCertificate = SSLFTPCertificate.CreateFromFile(other);
			try
			{
				var ex = Assert.Throws<SSLFTPException>(() => ConnectExplicit(client, true));
				Assert.Contains("could not be verified", ex.Message);
				Assert.False(client.IsControlChannelSecure);
			}
			finally
			{
				File.Delete(other);
			}
		}

		/// <summary>
		/// vsftpd has no CCC, so a scripted loopback server answers it: after 200 and the
		/// exchange of close_notify alerts, it reads the next command in plaintext.
		/// </summary>
		[Fact]
		public void CccThenCommandInPlaintext()
		{
			var listener = new TcpListener(IPAddress.Parse(TestServers.Host), 0);
			listener.Start();
			var server = Task.Run(() =>
			{
				using (TcpClient tcp = listener.AcceptTcpClient())
				{
					NetworkStream plain = tcp.GetStream();
					SslStream tls = AcceptAuthTls(plain, false);
					Assert.Equal("CCC", ReadLine(tls));
					WriteLine(tls, "200 CCC ok");
					while (tls.Read(new byte[64], 0, 64) > 0)
					{
					}
					tls.ShutdownAsync().Wait();
					WriteLine(plain, "200 " + ReadLine(plain) + " in plaintext");
				}
			});
			var client = NewClient(((IPEndPoint) listener.LocalEndpoint).Port, false);
			try
			{
				client.ConnectAfterLicenseCheck();
				client.Auth(SSLFTPSSLVersion.TLS12, SSLFTPSSLVersion.TLS13, false);
				client.ClearControlChannel();
				Assert.False(client.IsControlChannelSecure);
				Assert.Equal("NOOP in plaintext", client.Command("NOOP").ReplyText);
				server.Wait();
			}
			finally
			{
				listener.Stop();
			}
		}

		/// <summary>
		/// A scripted server presenting the given client certificate (PKCS#12) sees it in the
		/// handshake that AUTH TLS starts.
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
					SslStream tls = AcceptAuthTls(tcp.GetStream(), true);
					string subject = tls.RemoteCertificate == null ? "none" : tls.RemoteCertificate.Subject;
					Assert.Equal("PBSZ 0", ReadLine(tls));
					WriteLine(tls, "200 client " + subject);
				}
			});
			var client = NewClient(((IPEndPoint) listener.LocalEndpoint).Port, false);
			client.ClientCertificate = SSLFTPCertificate.CreateFromFile(pfx, "pfx-pass");
			try
			{
				client.ConnectAfterLicenseCheck();
				client.Auth(SSLFTPSSLVersion.TLS12, SSLFTPSSLVersion.TLS13, false);
				client.Pbsz(0);
				Assert.Equal("client CN=ftps-test-client", client.LastValidReply.ReplyText);
				server.Wait();
			}
			finally
			{
				listener.Stop();
				File.Delete(pfx);
			}
		}

		/// <summary>
		/// The scripted server's side of the greeting and AUTH TLS, with vsftpd's certificate.
		/// </summary>
		private static SslStream AcceptAuthTls(NetworkStream plain, bool askClientCertificate)
		{
			var pem = X509Certificate2.CreateFromPemFile(ServerCertFile);
			var cert = new X509Certificate2(pem.Export(X509ContentType.Pkcs12));
			WriteLine(plain, "220 scripted");
			Assert.Equal("AUTH TLS", ReadLine(plain));
			WriteLine(plain, "234 go ahead");
			var tls = new SslStream(plain, true, (sender, c, chain, errors) => true);
			tls.AuthenticateAsServer(new SslServerAuthenticationOptions
			{
				ServerCertificate = cert,
				ClientCertificateRequired = askClientCertificate
			});
			return tls;
		}

		private static void WriteLine(Stream s, string line)
		{
			byte[] b = Encoding.ASCII.GetBytes(line + "\r\n");
			s.Write(b, 0, b.Length);
		}

		private static string ReadLine(Stream s)
		{
			var line = new StringBuilder();
			int b;
			while ((b = s.ReadByte()) >= 0 && b != '\n')
				line.Append((char) b);
			return line.ToString().TrimEnd('\r');
		}
	}
}
