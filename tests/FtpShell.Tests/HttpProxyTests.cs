using System;
using System.IO;
using System.Linq;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Http;
using EnterpriseDT.Util.License;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// HttpClient against the loopback nginx, past its licence check.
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
			http.Delete(name);
			Assert.False(http.Exists(name));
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
	}
}
