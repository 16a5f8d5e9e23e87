using System;
using System.IO;
using System.Linq;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Http;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util.License;
using EnterpriseDT.Util.Socks;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// HttpClient against the loopback nginx, and FTP through FTPConnection over an ExFTPClient
	/// that reaches the loopback vsftpd through the SOCKS proxy (SOCKS5 and SOCKS4) and the HTTP
	/// CONNECT proxy, passive data connections included; each client past its licence check.
	/// </summary>
	public class HttpProxyTests
	{
		private static HttpClient ConnectHttp(int port)
		{
			var http = new HttpClient();
			http.RemoteHost = TestServers.Host;
			http.ControlPort = port;
			http.Timeout = 10000;
			http.ConnectAfterLicenseCheck();
			return http;
		}

		private static FTPConnection OpenThrough(ProxySettings proxy)
		{
			var client = new ExFTPClient();
			client.RemoteHost = TestServers.Host;
			client.RemotePort = TestServers.FtpPort;
			client.Timeout = 10000;
			client.ProxySettings = proxy;
			client.ConnectAfterLicenseCheck();
			var ftp = new FTPConnection(client);
			ftp.UserName = TestServers.User;
			ftp.Password = TestServers.Password;
			ftp.ConnectMode = FTPConnectMode.PASV;
			ftp.Login();
			ftp.PostLogin();
			return ftp;
		}

		private static void PutListGetDelete(FTPConnection ftp)
		{
			string name = "p-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".bin";
			var bytes = new byte[70000];
			new Random(2).NextBytes(bytes);
			ftp.UploadByteArray(bytes, name);
			Assert.Contains(name, ftp.GetFiles());
			Assert.Equal(bytes, ftp.DownloadByteArray(name));
			ftp.DeleteFile(name);
			ftp.Close();
		}

		[Fact]
		public void HttpGetListSizeAndExists()
		{
			var http = ConnectHttp(TestServers.HttpPort);
			Assert.Equal("hello over http\n", Encoding.ASCII.GetString(http.Get("hello.txt")));
			Assert.Equal(16, http.Size("hello.txt"));
			Assert.True(http.Exists("hello.txt"));
			Assert.False(http.Exists("missing.txt"));
			string[] links = http.Dir();
			Assert.Contains("hello.txt", links);
			Assert.Contains("dir/", links);
			http.ChDir("dir");
			Assert.Equal(new[] { "inner.txt" }, http.DirDetails().Select(f => f.Name).Where(n => !n.StartsWith("..")));
			Assert.Equal("inner\n", Encoding.ASCII.GetString(http.Get("inner.txt")));
			http.CdUp();
			Assert.Equal("/", http.Pwd());
			Assert.True(http.Exists("hello.txt"));
		}

		[Fact]
		public void HttpPutAndDelete()
		{
			var http = ConnectHttp(TestServers.HttpPort);
			string name = "up-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".bin";
			var bytes = new byte[50000];
			new Random(3).NextBytes(bytes);
			http.Put(bytes, name);
			Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(TestServers.RunDir, "www", name)));
			Assert.Equal(bytes, http.Get(name));
			new Random(4).NextBytes(bytes);
			http.Put(bytes, name); // an overwrite: nginx answers 204 No Content
			Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(TestServers.RunDir, "www", name)));
			http.Delete(name);
			Assert.False(http.Exists(name));
		}

		[Fact]
		public void FailedDownloadOverALocalFileLetsGoOfIt()
		{
			var http = ConnectHttp(TestServers.HttpPort);
			string local = Path.GetTempFileName();
			try
			{
				foreach (FTPTransferType type in new[] { FTPTransferType.BINARY, FTPTransferType.ASCII })
				{
					http.TransferType = type;
					Assert.Throws<FTPException>(() => http.Get(local, "missing.txt"));
					using (File.Open(local, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
				}
			}
			finally
			{
				File.Delete(local);
			}
		}

		[Fact]
		public void ResumedDownloadPastFourGigabytes()
		{
			// both files sparse: 4 GiB of hole, then the bytes that count
			const long hole = 1L << 32;
			string name = "big-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".bin";
			string remote = Path.Combine(TestServers.RunDir, "www", name);
			string local = Path.GetTempFileName();
			var tail = Encoding.ASCII.GetBytes("the last bytes of a file past four gigabytes");
			try
			{
				using (var f = new FileStream(remote, FileMode.Create)) { f.Seek(hole, SeekOrigin.Begin); f.Write(tail, 0, tail.Length); }
				using (var f = new FileStream(local, FileMode.Create)) { f.SetLength(hole - 10); }
				var http = ConnectHttp(TestServers.HttpPort);
				http.Resume();
				http.Get(local, name);
				using (var f = new FileStream(local, FileMode.Open))
				{
					Assert.Equal(hole + tail.Length, f.Length);
					var back = new byte[tail.Length];
					f.Seek(hole, SeekOrigin.Begin);
					Assert.Equal(tail.Length, f.Read(back, 0, back.Length));
					Assert.Equal(tail, back);
				}
			}
			finally
			{
				File.Delete(remote);
				File.Delete(local);
			}
		}

		[Fact]
		public void NullProxySettingsMeanNoProxy()
		{
			var conn = new SecureFTPConnection();
			conn.ProxySettings = null;
			Assert.Null(conn.ProxySettings);
			var http = ConnectHttp(TestServers.HttpPort);
			http.ProxySettings = null;
			Assert.Equal("hello over http\n", Encoding.ASCII.GetString(http.Get("hello.txt")));
		}

		[Fact]
		public void HttpConnectAndRequestsBeforeItAreRefusedByTheLicenceCheck()
		{
			var http = new HttpClient();
			http.RemoteHost = TestServers.Host;
			http.ControlPort = TestServers.HttpPort;
			Assert.Throws<NORREMEXLicenseException>(() => http.Get("hello.txt"));
			Assert.Throws<NORREMEXLicenseException>(() => http.Connect());
			Assert.False(http.IsConnected);
		}

		[Fact]
		public void HttpRefusedConnectionGivesFTPException()
		{
			var http = ConnectHttp(1);
			Assert.Throws<FTPException>(() => http.Exists("hello.txt"));
		}

		[Fact]
		public void FtpThroughSocks5Proxy()
		{
			var proxy = new ProxySettings(TestServers.Host, TestServers.SocksPort);
			proxy.ProxyType = ProxyType.Socks5;
			proxy.NullAuthenticationEnabled = true;
			PutListGetDelete(OpenThrough(proxy));
		}

		[Fact]
		public void FtpThroughSocks4Proxy()
		{
			var proxy = new ProxySettings(TestServers.Host, TestServers.SocksPort);
			proxy.ProxyType = ProxyType.Socks4;
			PutListGetDelete(OpenThrough(proxy));
		}

		[Fact]
		public void FtpThroughHttpConnectProxy()
		{
			var proxy = new ProxySettings(TestServers.Host, TestServers.HttpProxyPort);
			proxy.ProxyType = ProxyType.Http;
			PutListGetDelete(OpenThrough(proxy));
		}

		[Fact]
		public void Socks5ProxyRefusingTheConnectionGivesException()
		{
			var client = new ExFTPClient();
			client.RemoteHost = TestServers.Host;
			client.RemotePort = 1;
			client.Timeout = 10000;
			var proxy = new ProxySettings(TestServers.Host, TestServers.SocksPort);
			proxy.ProxyType = ProxyType.Socks5;
			proxy.NullAuthenticationEnabled = true;
			client.ProxySettings = proxy;
			// OpenSSH's SOCKS5 closes the connection when the target refuses it
			Assert.Throws<SocksException>(() => client.ConnectAfterLicenseCheck());
		}
	}
}
