using System;
using System.IO;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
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

		/// <summary>
		/// Each cipher, MAC, key exchange and host key the client offers, chosen alone through the
		/// Preferred* settings; a few KB put and got so the cipher and MAC carry data both ways.
		/// Not here: blowfish-cbc and group15/17-sha512 (OpenSSH has none), ssh-rsa host keys (this sshd
		/// signs with rsa-sha2 only), ecdsa nistp384/521 host keys (the sshd has a nistp256 key only).
		/// </summary>
		public static TheoryData<SSHCipherAlgorithm, SSHMACAlgorithm, SSHKeyExchangeMethod, SSHPublicKeyAlgorithm> Algorithms()
		{
			TheoryData<SSHCipherAlgorithm, SSHMACAlgorithm, SSHKeyExchangeMethod, SSHPublicKeyAlgorithm> data =
				new TheoryData<SSHCipherAlgorithm, SSHMACAlgorithm, SSHKeyExchangeMethod, SSHPublicKeyAlgorithm>();
			foreach (SSHCipherAlgorithm c in new[] { SSHCipherAlgorithm.TripleDES, SSHCipherAlgorithm.AES128,
				SSHCipherAlgorithm.AES192, SSHCipherAlgorithm.AES256, SSHCipherAlgorithm.AES_CTR_128, SSHCipherAlgorithm.AES_CTR_192,
				SSHCipherAlgorithm.AES_CTR_256, SSHCipherAlgorithm.AES_GCM_128, SSHCipherAlgorithm.AES_GCM_256 })
				data.Add(c, SSHMACAlgorithm.All, SSHKeyExchangeMethod.All, SSHPublicKeyAlgorithm.ALL);
			foreach (SSHMACAlgorithm m in new[] { SSHMACAlgorithm.HMACSHA1, SSHMACAlgorithm.HMACMD5, SSHMACAlgorithm.HMAC_SHA1_96,
				SSHMACAlgorithm.HMAC_MD5_96, SSHMACAlgorithm.HMAC_SHA2_256, SSHMACAlgorithm.HMAC_SHA2_512,
				SSHMACAlgorithm.HMAC_SHA2_256_ETM, SSHMACAlgorithm.HMAC_SHA2_512_ETM })
				data.Add(SSHCipherAlgorithm.AES_CTR_128, m, SSHKeyExchangeMethod.All, SSHPublicKeyAlgorithm.ALL);
			foreach (SSHKeyExchangeMethod k in new[] { SSHKeyExchangeMethod.DiffieHellmanGroup1Sha1,
				SSHKeyExchangeMethod.DiffieHellmanGroup14Sha1, SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha1,
				SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha256, SSHKeyExchangeMethod.DiffieHellmanGroup14Sha256,
				SSHKeyExchangeMethod.DiffieHellmanGroup16Sha512, SSHKeyExchangeMethod.DiffieHellmanGroup18Sha512,
				SSHKeyExchangeMethod.ECDHsha2Nistp256, SSHKeyExchangeMethod.ECDHsha2Nistp384, SSHKeyExchangeMethod.ECDHsha2Nistp521 })
				data.Add(SSHCipherAlgorithm.All, SSHMACAlgorithm.All, k, SSHPublicKeyAlgorithm.ALL);
			foreach (SSHPublicKeyAlgorithm h in new[] { SSHPublicKeyAlgorithm.DSA, SSHPublicKeyAlgorithm.RSA_sha2_256,
				SSHPublicKeyAlgorithm.RSA_sha2_512, SSHPublicKeyAlgorithm.ECDSAsha2Nistp256, SSHPublicKeyAlgorithm.Ed25519 })
				data.Add(SSHCipherAlgorithm.All, SSHMACAlgorithm.All, SSHKeyExchangeMethod.All, h);
			return data;
		}

		[Theory]
		[MemberData(nameof(Algorithms))]
		public void EachAlgorithm(SSHCipherAlgorithm cipher, SSHMACAlgorithm mac, SSHKeyExchangeMethod kex, SSHPublicKeyAlgorithm hostKey)
		{
			SSHFTPClient ftp = Settings(new SSHFTPClient());
			ftp.PreferredCipherAlgorithms = cipher;
			ftp.PreferredMACAlgorithms = mac;
			ftp.PreferredKeyExchangeMethods = kex;
			ftp.PreferredHostKeyAlgorithms = hostKey;
			ftp.ConnectAfterLicenseCheck();
			string name = NewName();
			byte[] data = new byte[5000];
			new Random(1).NextBytes(data);
			try
			{
				ftp.Put(data, name);
				Assert.Equal(data, ftp.Get(name));
			}
			finally
			{
				ftp.Delete(name);
				ftp.Quit();
			}
		}

		[Fact]
		public void KeyboardInteractiveLogin()
		{
			SSHFTPClient ftp = Settings(new SSHFTPClient());
			ftp.Password = null;
			ftp.AuthenticationMethod = AuthenticationType.KeyboardInteractive;
			ftp.KBIPrompts = new[] { new SSHAuthPrompt("password", TestServers.Password) };
			ftp.ConnectAfterLicenseCheck();
			Assert.Equal(TestServers.Home, ftp.Pwd());
			ftp.Quit();

			// A server prompt with no configured answer keeps its place, so each answer meets its own prompt.
			string[] answers = new SSHConnectionReceiver { Prompts = new[] { new SSHAuthPrompt("code", "123456") } }
				.OnAuthenticationPrompt(new[] { "Password: ", "Verification code: " });
			Assert.Equal(new string[] { null, "123456" }, answers);
		}
	}
}
