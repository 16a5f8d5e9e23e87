using System;
using System.IO;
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
	/// What the FTPS tests share: a SecureFTPConnection connected behind the licence check, a
	/// certificate that fails validation, and a small scripted loopback TLS server (for what
	/// vsftpd lacks, such as CCC).
	/// </summary>
	internal static class FtpsTestSupport
	{
		/// <summary>vsftpd's self-signed certificate</summary>
		public static string ServerCertFile => Path.Combine(TestServers.RunDir, "vsftpd.pem");

		public static SecureFTPConnection NewConnection(FileTransferProtocol protocol, int port)
		{
			return Configure(new SecureFTPConnection(), protocol, port);
		}

		/// <summary>Sets the server, the account and the settings the tests use</summary>
		public static SecureFTPConnection Configure(SecureFTPConnection conn, FileTransferProtocol protocol, int port)
		{
			conn.Protocol = protocol;
			conn.ServerAddress = TestServers.Host;
			conn.ServerPort = port;
			conn.UserName = TestServers.User;
			conn.Password = TestServers.Password;
			conn.ConnectMode = FTPConnectMode.PASV;
			conn.Timeout = 20000;
			return conn;
		}

		/// <summary>
		/// The steps SecureFTPConnection.Connect takes after its licence check (AutoSecure):
		/// the connection's client connects past its own check, is secured (implicit: PBSZ/PROT;
		/// explicit: SecureConnection, AUTH TLS then PBSZ/PROT), then the connection logs in.
		/// </summary>
		public static SecureFTPConnection Connect(SecureFTPConnection conn)
		{
			var client = (SSLFTPClient) conn.ActiveClient;
			client.IsImplicitFTPS = conn.Protocol == FileTransferProtocol.FTPSImplicit;
			client.ConnectAfterLicenseCheck();
			if (conn.Protocol == FileTransferProtocol.FTPSImplicit)
				client.Auth();
			else if (conn.Protocol == FileTransferProtocol.FTPSExplicit)
				conn.SecureConnection();
			conn.Login();
			conn.PostLogin();
			return conn;
		}

		/// <summary>
		/// A self-signed certificate for the server's name that is not the server's: validating
		/// the server against it fails. The caller deletes the file.
		/// </summary>
		public static string WriteUntrustedCertificate()
		{
			string file = Path.Combine(Path.GetTempPath(), "ftps-other-" + Guid.NewGuid().ToString("N") + ".cer");
			using (RSA key = RSA.Create(2048))
			{
				var request = new CertificateRequest("CN=" + TestServers.Host, key, HashAlgorithmName.SHA256,
					RSASignaturePadding.Pkcs1);
				using (var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
					File.WriteAllBytes(file, cert.Export(X509ContentType.Cert));
			}
			return file;
		}

		/// <summary>
		/// A scripted server for one connection: AUTH TLS, then each command answered by
		/// <paramref name="answer"/>; CCC is answered 200, the close_notify alerts are exchanged
		/// and the commands that follow are read and answered in plaintext.
		/// </summary>
		public static Task ServeCommands(TcpListener listener, Func<string, string> answer)
		{
			return Task.Run(() =>
			{
				using (TcpClient tcp = listener.AcceptTcpClient())
				{
					NetworkStream plain = tcp.GetStream();
					Stream s = AcceptAuthTls(plain, false);
					string line;
					while ((line = ReadLine(s)) != null)
					{
						if (line == "CCC" && s is SslStream tls)
						{
							WriteLine(tls, "200 CCC ok");
							while (tls.Read(new byte[64], 0, 64) > 0)
							{
							}
							tls.ShutdownAsync().Wait();
							s = plain;
						}
						else
							WriteLine(s, answer(line));
						if (line == "QUIT")
							break;
					}
				}
			});
		}

		/// <summary>
		/// The scripted server's side of the greeting and AUTH TLS, with vsftpd's certificate.
		/// </summary>
		public static SslStream AcceptAuthTls(NetworkStream plain, bool askClientCertificate)
		{
			var pem = X509Certificate2.CreateFromPemFile(ServerCertFile);
			var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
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

		public static void WriteLine(Stream s, string line)
		{
			byte[] b = Encoding.ASCII.GetBytes(line + "\r\n");
			s.Write(b, 0, b.Length);
		}

		/// <summary>A line without its end; null at the end of the stream</summary>
		public static string ReadLine(Stream s)
		{
			var line = new StringBuilder();
			int b;
			while ((b = s.ReadByte()) >= 0 && b != '\n')
				line.Append((char) b);
			return b < 0 && line.Length == 0 ? null : line.ToString().TrimEnd('\r');
		}
	}
}
