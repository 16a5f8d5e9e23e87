using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp.Ssl;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// The shell's FTPS commands (auth, prot, ccc), fed to ShellProgram's command loop; the
	/// engine's connection is connected behind the licence check.
	/// </summary>
	public class ShellFtpsTests : IDisposable
	{
		private readonly string localDir = Directory.CreateTempSubdirectory("ftpshell-ftps").FullName;
		private readonly string remoteName = "shell-ftps-" + Guid.NewGuid().ToString("N") + ".bin";
		private readonly ScriptEngine engine;
		private readonly SecureFTPConnection ftp;
		private readonly byte[] data = new byte[70000];

		public ShellFtpsTests()
		{
			engine = new ScriptEngine { LocalDir = localDir };
			ftp = (SecureFTPConnection) engine.Ftp;
			new Random(3).NextBytes(data);
			File.WriteAllBytes(Path.Combine(localDir, remoteName), data);
		}

		public void Dispose()
		{
			engine.Quit();
			File.Delete(Path.Combine(TestServers.Home, remoteName));
			Directory.Delete(localDir, true);
		}

		private string Run(params string[] lines) => ShellLocalTests.Run(engine, lines);

		private byte[] Local(string name) => File.ReadAllBytes(Path.Combine(localDir, name));

		/// <summary>
		/// A plain FTP connection connected past the licence check but not logged in: vsftpd
		/// takes AUTH only before USER.
		/// </summary>
		private void ConnectPlainBeforeLogin()
		{
			FtpsTestSupport.Configure(ftp, FileTransferProtocol.FTP, TestServers.FtpPort);
			((SSLFTPClient) ftp.ActiveClient).ConnectAfterLicenseCheck();
		}

		/// <summary>Protected data after auth: vsftpd then takes only TLS data connections</summary>
		[Fact]
		public void AuthOnPlainFtpThenProtectedTransfer()
		{
			ConnectPlainBeforeLogin();
			string output = Run("auth");
			ftp.Login();
			ftp.PostLogin();
			output += Run("put " + remoteName, "get " + remoteName + " back.bin");
			Assert.Contains("Connection now secure", output);
			Assert.Equal(FileTransferProtocol.FTPSExplicit, engine.Protocol);
			Assert.True(ftp.IsControlChannelSecure);
			Assert.Equal(data, Local("back.bin"));
		}

		[Fact]
		public void ProtClearAndPrivateThenTransfers()
		{
			FtpsTestSupport.Connect(FtpsTestSupport.Configure(ftp, FileTransferProtocol.FTPSExplicit, TestServers.FtpPort));
			engine.Protocol = FileTransferProtocol.FTPSExplicit;
			string output = Run("prot clear", "put " + remoteName, "private", "get " + remoteName + " back1.bin",
				"clear", "get " + remoteName + " back2.bin", "protect p", "get " + remoteName + " back3.bin");
			Assert.Contains("prot succeeded", output);
			Assert.Contains("private succeeded", output);
			Assert.Contains("clear succeeded", output);
			Assert.Contains("protect succeeded", output);
			Assert.Equal(data, Local("back1.bin"));
			Assert.Equal(data, Local("back2.bin"));
			Assert.Equal(data, Local("back3.bin"));
		}

		/// <summary>
		/// vsftpd has no CCC: a scripted server answers it, then reads the next command in
		/// plaintext.
		/// </summary>
		[Fact]
		public void CccThenCommandInPlaintext()
		{
			var listener = new TcpListener(IPAddress.Parse(TestServers.Host), 0);
			listener.Start();
			bool clear = false;
			var server = FtpsTestSupport.ServeCommands(listener, line =>
			{
				switch (line.Split(' ')[0])
				{
					case "USER": return "331 password";
					case "PASS": return "230 in";
					case "PWD": return "257 \"/\"";
					case "QUIT": return "221 bye";
					default: return clear ? "200 " + line + " in plaintext" : "200 ok";
				}
			});
			try
			{
				FtpsTestSupport.Connect(FtpsTestSupport.Configure(ftp, FileTransferProtocol.FTPSExplicit,
					((IPEndPoint) listener.LocalEndpoint).Port));
				engine.Protocol = FileTransferProtocol.FTPSExplicit;
				clear = true;
				string output = Run("ccc", "quote NOOP");
				Assert.Contains("Commands now unencrypted", output);
				Assert.Contains("NOOP in plaintext", output);
				Assert.False(ftp.IsControlChannelSecure);
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void CccOnPlainFtpIsRefused()
		{
			ShellNetworkTests.ConnectPastLicenseCheck(ftp);
			string output = Run("ccc", "pwd");
			Assert.Contains("ccc can only be called for the ftps protocol", output);
			Assert.Contains(TestServers.Home, output);
		}

		/// <summary>Explicit FTPS: the handshake that auth starts refuses the server</summary>
		[Fact]
		public void AuthWithServerCertificateThatFailsValidationIsRefused()
		{
			string other = FtpsTestSupport.WriteUntrustedCertificate();
			try
			{
				ftp.ServerValidation = SecureFTPServerValidationType.Automatic;
				ftp.ServerValidationCertificate = SSLFTPCertificate.CreateFromFile(other);
				ConnectPlainBeforeLogin();
				Assert.Contains("could not be verified", Run("auth"));
				Assert.Equal(FileTransferProtocol.FTP, engine.Protocol);
				Assert.False(ftp.IsControlChannelSecure);
			}
			finally
			{
				File.Delete(other);
			}
		}
	}
}
