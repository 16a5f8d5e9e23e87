using System;
using System.IO;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ftp.Ssl;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// SFTP and SCP through SecureFTPConnection against the loopback sshd. The connection is
	/// connected behind its licence check: its own client takes the steps its Connect takes
	/// after the check, then the connection takes the steps it takes after its own check.
	/// </summary>
	public class SshConnectionTests
	{
		internal static SecureFTPConnection NewConnection(FileTransferProtocol protocol, bool loadKnownHosts = true)
		{
			return Configure(new SecureFTPConnection(), protocol, loadKnownHosts);
		}

		/// <summary>
		/// The loopback sshd's address and account, its host keys known when loadKnownHosts
		/// </summary>
		internal static SecureFTPConnection Configure(SecureFTPConnection conn, FileTransferProtocol protocol, bool loadKnownHosts)
		{
			conn.Protocol = protocol;
			conn.ServerAddress = TestServers.Host;
			conn.ServerPort = TestServers.SshPort;
			conn.UserName = TestServers.User;
			conn.Password = TestServers.Password;
			conn.ServerValidation = SecureFTPServerValidationType.Automatic;
			if (loadKnownHosts)
				conn.KnownHosts.LoadKnownHosts(Path.Combine(TestServers.RunDir, "known_hosts"));
			return conn;
		}

		/// <summary>
		/// What SecureFTPConnection.Connect does after its licence check, for SFTP and SCP
		/// </summary>
		internal static void ConnectPastLicenseCheck(SecureFTPConnection conn)
		{
			((SSHClientBase) conn.ActiveClient).ConnectAfterLicenseCheck();
			conn.PostLogin();
		}

		private static string NewName()
		{
			return "sshconn-" + Guid.NewGuid().ToString("N");
		}

		[Fact]
		public void SftpPutDirGetRenameChmodDelete()
		{
			SecureFTPConnection conn = NewConnection(FileTransferProtocol.SFTP);
			ConnectPastLicenseCheck(conn);
			string local = Path.GetTempFileName();
			string name = NewName();
			try
			{
				Assert.True(conn.IsConnected);
				Assert.Equal(TestServers.Home, conn.ServerDirectory);
				File.WriteAllText(local, "hello sftp");
				conn.UploadFile(local, name + ".txt", false);
				Assert.Equal("hello sftp", File.ReadAllText(Path.Combine(TestServers.Home, name + ".txt")));
				Assert.Contains(name + ".txt", conn.GetFiles());
				Assert.True(conn.RenameFile(name + ".txt", name + ".moved"));
				conn.ChangeMode("640", name + ".moved");
				Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead,
					File.GetUnixFileMode(Path.Combine(TestServers.Home, name + ".moved")));
				File.Delete(local);
				conn.DownloadFile(local, name + ".moved");
				Assert.Equal("hello sftp", File.ReadAllText(local));
				Assert.True(conn.DeleteFile(name + ".moved"));
				Assert.False(File.Exists(Path.Combine(TestServers.Home, name + ".moved")));
			}
			finally
			{
				conn.Close();
				File.Delete(local);
			}
			Assert.False(conn.IsConnected);
		}

		[Fact]
		public void PublicKeyLogin()
		{
			SecureFTPConnection conn = NewConnection(FileTransferProtocol.SFTP);
			conn.Password = null;
			conn.AuthenticationMethod = AuthenticationType.PublicKey;
			conn.ClientPrivateKeyFile = Path.Combine(TestServers.RunDir, "id_rsa");
			ConnectPastLicenseCheck(conn);
			Assert.Equal(TestServers.Home, conn.ServerDirectory);
			conn.Close();
		}

		[Fact]
		public void ScpPutGetAndCommand()
		{
			SecureFTPConnection conn = NewConnection(FileTransferProtocol.SCP);
			ConnectPastLicenseCheck(conn);
			string name = NewName() + ".bin";
			try
			{
				byte[] data = new byte[100000];
				new Random(1).NextBytes(data);
				conn.UploadByteArray(data, name);
				Assert.Equal(data, File.ReadAllBytes(Path.Combine(TestServers.Home, name)));
				Assert.Equal(data, conn.DownloadByteArray(name));
				Assert.Equal("100000", conn.InvokeCommandSSH("stat", "-c", "%s", name).Trim());
			}
			finally
			{
				conn.Close();
				File.Delete(Path.Combine(TestServers.Home, name));
			}
		}

		[Fact]
		public void MissingRemoteFile()
		{
			SecureFTPConnection conn = NewConnection(FileTransferProtocol.SFTP);
			ConnectPastLicenseCheck(conn);
			try
			{
				string local = Path.GetTempFileName();
				Assert.Throws<SFTPException>(() => conn.DownloadFile(local, NewName()));
				Assert.False(File.Exists(local));
			}
			finally
			{
				conn.Close();
			}
		}

		[Fact]
		public void WrongPasswordIsRefused()
		{
			SecureFTPConnection conn = NewConnection(FileTransferProtocol.SFTP);
			conn.Password = "not-" + TestServers.Password;
			conn.RetryAuthentication = false;
			Assert.Throws<SSHAuthenticationException>(() => ConnectPastLicenseCheck(conn));
			Assert.False(conn.IsConnected);
		}

		[Fact]
		public void UnknownHostKeyIsRefused()
		{
			SecureFTPConnection conn = NewConnection(FileTransferProtocol.SFTP, false);
			// a key that is not the server's
			conn.KnownHosts.AddKnownHost(TestServers.Host, Path.Combine(TestServers.RunDir, "id_ed25519.pub"));
			SSHException e = Assert.Throws<SSHException>(() => ConnectPastLicenseCheck(conn));
			Assert.Contains("host key", e.Message);
			Assert.False(conn.IsConnected);
		}
	}
}
