using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Util.License;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// The shell's commands over SFTP, fed to ShellProgram's command loop, against the loopback
	/// sshd; and open with an SSH protocol, which ends in the licence check.
	/// </summary>
	public class ShellSshTests : IDisposable
	{
		private readonly string localDir = Directory.CreateTempSubdirectory("ftpshell-ssh").FullName;
		private readonly string remoteDir = "shellssh-" + Guid.NewGuid().ToString("N").Substring(0, 8);
		private readonly ScriptEngine engine;

		public ShellSshTests()
		{
			engine = new ScriptEngine { LocalDir = localDir };
		}

		public void Dispose()
		{
			engine.Quit();
			if (Directory.Exists(Path.Combine(TestServers.Home, remoteDir)))
				Directory.Delete(Path.Combine(TestServers.Home, remoteDir), true);
			Directory.Delete(localDir, true);
		}

		private string Run(params string[] lines) => ShellLocalTests.Run(engine, lines);

		private string Remote(string name) => Path.Combine(TestServers.Home, remoteDir, name);

		[Fact]
		public void SftpCommands()
		{
			Assert.EndsWith("Set protocol = SFTP" + Environment.NewLine + "sftp> ", Run("set prot=sftp"));
			SecureFTPConnection conn = (SecureFTPConnection) engine.Ftp;
			SshConnectionTests.Configure(conn, FileTransferProtocol.SFTP, true);
			SshConnectionTests.ConnectPastLicenseCheck(conn);
			File.WriteAllText(Path.Combine(localDir, "a.txt"), "over sftp");

			string output = Run("pwd", "mkdir " + remoteDir, "cd " + remoteDir, "pwd", "put a.txt", "chmod 600 a.txt", "dir",
				"rename a.txt b.txt", "get b.txt back.txt", "delete b.txt", "mkdir sub", "rmdir sub", "cdup", "rmdir " + remoteDir);
			Assert.StartsWith("sftp> " + TestServers.Home + Environment.NewLine, output);
			Assert.Contains(TestServers.Home + "/" + remoteDir + " succesfully created", output);
			Assert.Contains("sftp> " + TestServers.Home + "/" + remoteDir + Environment.NewLine, output);
			Assert.Contains("Successfully uploaded file", output);
			Assert.Contains("Successfully changed permissions on file 'a.txt'", output);
			Assert.Matches(@"-rw------- .* a\.txt", output);
			Assert.Contains("a.txt renamed to b.txt", output);
			Assert.Equal("over sftp", File.ReadAllText(Path.Combine(localDir, "back.txt")));
			Assert.Contains("Deleted b.txt", output);
			Assert.Contains("sub removed", output);
			Assert.Contains(remoteDir + " removed", output);
			Assert.False(Directory.Exists(Path.Combine(TestServers.Home, remoteDir)));
		}

		[Fact]
		public void OpenSftpIsRefusedByTheLicenceBeforeAnySocketOpens()
		{
			var listener = new TcpListener(IPAddress.Parse(TestServers.Host), 0);
			listener.Start();
			try
			{
				int port = ((IPEndPoint) listener.LocalEndpoint).Port;
				engine.LicenseProperties = new LicenseProperties("Test Owner Ltd", "000000000007000");
				string output = Run("set prot=sftp", "set host=" + TestServers.Host, "set port=" + port,
					"set user=" + TestServers.User, "set servervalidation=true",
					"set knownhosts=" + Path.Combine(TestServers.RunDir, "known_hosts"),
					"set clientkey=" + Path.Combine(TestServers.RunDir, "id_rsa"), "open");
				Assert.Contains("Failed to open connection to " + TestServers.Host + ":" + port, output);
				Assert.Contains("expired", output);
				Assert.False(listener.Pending());
				Assert.False(engine.Ftp.IsConnected);

				// a known_hosts file that is missing is read before the licence check
				output = Run("set knownhosts=" + Path.Combine(localDir, "nosuch_known_hosts"), "open");
				Assert.Contains("nosuch_known_hosts", output);
				Assert.DoesNotContain("expired", output);
				Assert.False(listener.Pending());
			}
			finally
			{
				listener.Stop();
			}
		}
	}
}
