using System;
using System.IO;

namespace FtpShell.Tests
{
	/// <summary>
	/// Where the loopback test servers that tests/servers.sh starts are, and the throwaway
	/// account they serve. Each value can be overridden by the environment variable named.
	/// </summary>
	internal static class TestServers
	{
		private static string Setting(string name, string fallback)
		{
			string value = Environment.GetEnvironmentVariable(name);
			return string.IsNullOrEmpty(value) ? fallback : value;
		}

		public static string Host => Setting("FTPSHELL_TEST_HOST", "127.0.0.1");
		/// <summary>vsftpd: plain FTP and explicit FTPS (AUTH TLS)</summary>
		public static int FtpPort => int.Parse(Setting("FTPSHELL_TEST_FTP_PORT", "2121"));
		/// <summary>vsftpd with implicit FTPS</summary>
		public static int ImplicitFtpsPort => int.Parse(Setting("FTPSHELL_TEST_FTPS_IMPLICIT_PORT", "2990"));
		/// <summary>OpenSSH sshd: SFTP and SCP</summary>
		public static int SshPort => int.Parse(Setting("FTPSHELL_TEST_SSH_PORT", "2222"));
		/// <summary>nginx serving RunDir/www (listings, PUT and DELETE)</summary>
		public static int HttpPort => int.Parse(Setting("FTPSHELL_TEST_HTTP_PORT", "8080"));
		/// <summary>tinyproxy: an HTTP CONNECT proxy</summary>
		public static int HttpProxyPort => int.Parse(Setting("FTPSHELL_TEST_HTTP_PROXY_PORT", "8888"));
		/// <summary>A SOCKS5 proxy (OpenSSH's dynamic forwarding)</summary>
		public static int SocksPort => int.Parse(Setting("FTPSHELL_TEST_SOCKS_PORT", "1080"));
		public static string User => Setting("FTPSHELL_TEST_USER", "ftpshelltest");
		public static string Password => Setting("FTPSHELL_TEST_PASSWORD", "Shell-test-pw1");
		/// <summary>The account's home, the servers' starting directory</summary>
		public static string Home => Setting("FTPSHELL_TEST_HOME", "/home/" + User);
		/// <summary>
		/// Files made at start: vsftpd.pem (the FTPS servers' self-signed certificate), known_hosts
		/// (sshd's host keys for 127.0.0.1:port), ssh_host_*_key.pub, client keys id_rsa (OpenSSH PEM),
		/// id_ed25519 (OpenSSH), id_rsa.ppk (PuTTY v2), id_rsa3.ppk (PuTTY v3),
		/// id_rsa_pass.ppk (PuTTY v3 with the passphrase KeyPassphrase), all authorised for User;
		/// www/ (hello.txt, dir/inner.txt), the folder nginx serves.
		/// </summary>
		public static string RunDir => Setting("FTPSHELL_TEST_RUN_DIR", FindRunDir());
		public static string KeyPassphrase => "key-päss-1";

		private static string FindRunDir()
		{
			string dir = AppContext.BaseDirectory;
			while (dir != null && !File.Exists(Path.Combine(dir, "tests", "servers.sh")))
				dir = Path.GetDirectoryName(dir);
			return Path.Combine(dir ?? ".", "tests", "servers", "run");
		}
	}
}
