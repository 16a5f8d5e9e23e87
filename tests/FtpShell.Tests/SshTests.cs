using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// SSH and SFTP against the loopback sshd, through SSH2Connection and SFTPSubsystem
	/// </summary>
	public class SshTests
	{
		private static SSHConnectionParameter Parameters()
		{
			SSHConnectionParameter p = new SSHConnectionParameter();
			p.Host = TestServers.Host;
			p.Port = TestServers.SshPort;
			p.UserName = TestServers.User;
			p.Password = TestServers.Password;
			return p;
		}

		private static SSH2Connection Connect(SSHConnectionParameter p, ISSHConnectionEventReceiver receiver)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			s.Connect(p.Host, p.Port);
			return SSH2Connection.Connect(p, receiver, s);
		}

		private static SFTPSubsystem OpenSftp(SSH2Connection con, SFTPChannelReceiver receiver, SFTPMessageStore store)
		{
			SFTPSubsystem sftp = new SFTPSubsystem(con, con.NextChannelId());
			receiver.SFTP = sftp;
			sftp.MessageStore = store;
			con.OpenSessionChannel(sftp, receiver, "subsystem", "sftp");
			sftp.Initialize();
			return sftp;
		}

		[Fact]
		public void SftpOverPassword()
		{
			SFTPMessageStore store = new SFTPMessageStore(30000);
			SFTPChannelReceiver receiver = new SFTPChannelReceiver(store);
			SSH2Connection con = Connect(Parameters(), receiver);
			try
			{
				SFTPSubsystem sftp = OpenSftp(con, receiver, store);
				string home = sftp.GetDefaultDirectory();
				Assert.Equal(TestServers.Home, home);
				string dir = home + "/ssh-" + Guid.NewGuid().ToString("N");
				sftp.MakeDirectory(dir);
				SFTPFile f = sftp.OpenFile(dir + "/a.txt", 0x1A, null); // WRITE|CREAT|TRUNC
				byte[] data = Encoding.ASCII.GetBytes("hello sftp");
				sftp.WriteFile(f.Handle, 0, data, 0, data.Length);
				sftp.CloseFile(f);
				Assert.Equal(data.Length, sftp.GetAttributes(dir + "/a.txt").Size);
				ArrayList children = new ArrayList();
				SFTPFile d = sftp.OpenDirectory(dir);
				while (sftp.ListChildren(d, children) != -1) { }
				sftp.CloseHandle(d.Handle);
				Assert.Contains(children.ToArray(), o => ((SFTPFile)o).Name == "a.txt");
				f = sftp.OpenFile(dir + "/a.txt", 0x01, null); // READ
				byte[] buf = new byte[100];
				int n = sftp.ReadFile(f.Handle, 0, buf, 0, buf.Length);
				sftp.CloseFile(f);
				Assert.Equal("hello sftp", Encoding.ASCII.GetString(buf, 0, n));
				sftp.RemoveFile(dir + "/a.txt");
				sftp.RemoveDirectory(dir);
				sftp.Close();
			}
			finally
			{
				con.Close();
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
			SSHConnectionParameter p = Parameters();
			p.Password = null;
			p.AuthenticationType = AuthenticationType.PublicKey;
			p.IdentityKey = new PrivateKeyFactory().GetKeyPair(Path.Combine(TestServers.RunDir, keyFile), passphrase == null ? null : TestServers.KeyPassphrase);
			KnownHostsManager known = new KnownHostsManager();
			known.LoadKnownHosts(Path.Combine(TestServers.RunDir, "known_hosts"));
			p.KeyCheck = known.IsKnownHost;
			Connect(p, new SSHConnectionReceiver()).Close();
		}

		[Fact]
		public void WrongPasswordIsRefused()
		{
			SSHConnectionParameter p = Parameters();
			p.Password = "not-" + TestServers.Password;
			Assert.Throws<SSHAuthenticationException>(() => Connect(p, new SSHConnectionReceiver()));
		}

		[Fact]
		public void UnknownHostKeyIsRefused()
		{
			SSHConnectionParameter p = Parameters();
			p.KeyCheck = delegate(string host, int port, PublicKey key) { return false; };
			SSHException e = Assert.Throws<SSHException>(() => Connect(p, new SSHConnectionReceiver()));
			Assert.Contains("host key", e.Message);
		}
	}
}
