using System;
using System.IO;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// SFTP and SCP against the loopback sshd, through SSHFTPClient and SSHSCPClient, connected
	/// past their licence check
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

		[Fact]
		public void SftpFileOperations()
		{
			SSHFTPClient ftp = Settings(new SSHFTPClient());
			ftp.ConnectAfterLicenseCheck();
			try
			{
				Assert.Equal(TestServers.Home, ftp.Pwd());
				string dir = NewName();
				ftp.MkDir(dir);
				ftp.ChDir(dir);
				Assert.Equal(TestServers.Home + "/" + dir, ftp.Pwd());

				ftp.Put(Encoding.ASCII.GetBytes("hello "), "a.txt");
				ftp.Put(Encoding.ASCII.GetBytes("sftp"), "a.txt", true);
				Assert.Equal(10, ftp.Size("a.txt"));
				ftp.Rename("a.txt", "b.txt");
				Assert.Equal("hello sftp", Encoding.ASCII.GetString(ftp.Get("b.txt")));

				DateTime mtime = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
				ftp.SetModTime("b.txt", mtime);
				Assert.Equal(mtime, ftp.ModTime("b.txt").ToUniversalTime());
				ftp.ChMod(Convert.ToInt32("600", 8), "b.txt");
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
				Assert.StartsWith("-rw-------", Array.Find(ftp.Dir(".", true), l => l.EndsWith(" b.txt")));

				ftp.RmDir("sub");
				ftp.Delete("link.txt");
				ftp.Delete("b.txt");
				Assert.False(ftp.Exists("b.txt"));
				ftp.CdUp();
				ftp.RmDir(dir);
			}
			finally
			{
				ftp.Quit();
			}
		}

		[Theory]
		[InlineData("id_rsa", null)]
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

		[Fact]
		public void ScpPutGetAndCommand()
		{
			SSHSCPClient scp = Settings(new SSHSCPClient());
			scp.ConnectAfterLicenseCheck();
			try
			{
				string name = NewName() + ".txt";
				byte[] data = new byte[100000];
				new Random(1).NextBytes(data);
				scp.Put(data, name);
				Assert.Equal(data, scp.Get(name));
				Assert.Equal("100000", scp.ExecuteCommand("stat -c %s " + name).Trim());
				scp.ExecuteCommand("rm " + name);
			}
			finally
			{
				scp.Quit();
			}
		}

		[Fact]
		public void MissingRemoteFile()
		{
			SSHFTPClient ftp = Settings(new SSHFTPClient());
			ftp.ConnectAfterLicenseCheck();
			try
			{
				string local = Path.GetTempFileName();
				Assert.Throws<SFTPException>(() => ftp.Get(local, NewName()));
				Assert.False(File.Exists(local));
			}
			finally
			{
				ftp.Quit();
			}
		}

		[Fact]
		public void WrongPasswordIsRefused()
		{
			SSHFTPClient ftp = Settings(new SSHFTPClient());
			ftp.Password = "not-" + TestServers.Password;
			ftp.RetryAuth = false;
			Assert.Throws<SSHAuthenticationException>(() => ftp.ConnectAfterLicenseCheck());
			Assert.False(ftp.IsConnected);
		}

		[Fact]
		public void UnknownHostKeyIsRefused()
		{
			SSHFTPClient ftp = Settings(new SSHFTPClient());
			ftp.KnownHosts = new KnownHostsManager();
			// a key that is not the server's
			ftp.KnownHosts.AddKnownHost(TestServers.Host, Path.Combine(TestServers.RunDir, "id_ed25519.pub"));
			SSHException e = Assert.Throws<SSHException>(() => ftp.ConnectAfterLicenseCheck());
			Assert.Contains("host key", e.Message);
		}
	}
}
