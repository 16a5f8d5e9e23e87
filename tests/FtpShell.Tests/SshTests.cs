using System;
using System.IO;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ssh;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// SFTP against the loopback sshd through SSHFTPClient, connected past its licence check:
	/// what SecureFTPConnection's tests (SshConnectionTests) don't reach
	/// </summary>
	public class SshTests
	{
		private static T Settings<T>(T client) where T : SSHClientBase
		{
			client.RemoteHost = TestServers.Host;
			client.ControlPort = TestServers.SshPort;
			client.UserName = TestServers.User;
			client.Password = TestServers.Password;
			client.KnownHosts.LoadKnownHosts(Path.Combine(TestServers.RunDir, "known_hosts"));
			return client;
		}

		private static string NewName()
		{
			return "ssh-" + Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// What the connection-level tests (SshConnectionTests) and the shell's (ShellSshTests)
		/// don't reach: appending, sizes, modification times, links and the listing's details
		/// </summary>
		[Fact]
		public void SftpAppendTimesLinksAndDetails()
		{
			SSHFTPClient ftp = Settings(new SSHFTPClient());
			ftp.ConnectAfterLicenseCheck();
			string dir = NewName();
			ftp.MkDir(dir);
			ftp.ChDir(dir);
			try
			{
				ftp.Put(Encoding.ASCII.GetBytes("hello "), "b.txt");
				ftp.Put(Encoding.ASCII.GetBytes("sftp"), "b.txt", true);
				Assert.Equal(10, ftp.Size("b.txt"));

				DateTime mtime = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
				ftp.SetModTime("b.txt", mtime);
				Assert.Equal(mtime, ftp.ModTime("b.txt").ToUniversalTime());
				ftp.CreateSymbolicLink("link.txt", "b.txt");
				Assert.Equal("hello sftp", Encoding.ASCII.GetString(ftp.Get("link.txt")));
				ftp.MkDir("sub");

				FTPFile[] files = ftp.DirDetails();
				Assert.Equal(3, files.Length);
				FTPFile b = Array.Find(files, f => f.Name == "b.txt");
				Assert.Equal(10, b.Size);
				Assert.False(b.Dir);
				Assert.Equal(mtime, b.LastModified.ToUniversalTime());
				Assert.True(Array.Find(files, f => f.Name == "sub").Dir);
				Assert.True(ftp.Exists("b.txt"));
				Assert.False(ftp.Exists("nosuch.txt"));
			}
			finally
			{
				Directory.Delete(Path.Combine(TestServers.Home, dir), true);
				ftp.Quit();
			}
		}

		[Theory]
		[InlineData("id_ed25519", null)]
		[InlineData("id_rsa.ppk", null)]
		[InlineData("id_rsa3.ppk", null)]
		[InlineData("id_rsa_pass.ppk", "pass")]
		public void PublicKeyLogin(string keyFile, string passphrase)
		{
			SSHFTPClient ftp = Settings(new SSHFTPClient());
			ftp.Password = null;
			ftp.AuthenticationMethod = AuthenticationType.PublicKey;
			ftp.ClientPrivateKeyFile = Path.Combine(TestServers.RunDir, keyFile);
			ftp.ClientPrivateKeyPassphrase = passphrase == null ? null : TestServers.KeyPassphrase;
			ftp.ConnectAfterLicenseCheck();
			Assert.Equal(TestServers.Home, ftp.Pwd());
			ftp.Quit();
		}
	}
}
