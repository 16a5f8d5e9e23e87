using System;
using System.IO;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// The shell's FTP commands, fed to ShellProgram's command loop, against the loopback
	/// vsftpd. The engine's connection is connected behind the licence check: its client
	/// takes the steps its Connect takes after the check, then the connection logs in.
	/// </summary>
	public class ShellNetworkTests : IDisposable
	{
		private readonly string localDir = Directory.CreateTempSubdirectory("ftpshell-net").FullName;
		private readonly string remoteDir = "shell-" + Guid.NewGuid().ToString("N").Substring(0, 8);
		private readonly ScriptEngine engine;

		public ShellNetworkTests()
		{
			engine = new ScriptEngine { LocalDir = localDir };
			ConnectPastLicenseCheck((SecureFTPConnection) engine.Ftp);
			Assert.Contains("succesfully created", Run("mkdir " + remoteDir, "cd " + remoteDir));
		}

		internal static void ConnectPastLicenseCheck(SecureFTPConnection ftp)
		{
			ftp.Protocol = FileTransferProtocol.FTP;
			ftp.ServerAddress = TestServers.Host;
			ftp.ServerPort = TestServers.FtpPort;
			ftp.UserName = TestServers.User;
			ftp.Password = TestServers.Password;
			((ExFTPClient) ftp.ActiveClient).ConnectAfterLicenseCheck();
			ftp.Login();
			ftp.PostLogin();
		}

		public void Dispose()
		{
			engine.Quit();
			Directory.Delete(Path.Combine(TestServers.Home, remoteDir), true);
			Directory.Delete(localDir, true);
		}

		private string Run(params string[] lines) => ShellLocalTests.Run(engine, lines);

		private string Remote(string name) => Path.Combine(TestServers.Home, remoteDir, name);

		[Fact]
		public void DirectoriesAndListings()
		{
			string output = Run("pwd", "mkdir sub", "cd sub", "pwd", "cdup", "dir", "ls", "rmdir sub", "ls -l", "cd nosuch");
			Assert.Contains(TestServers.Home + "/" + remoteDir + Environment.NewLine, output);
			Assert.Contains(remoteDir + "/sub" + Environment.NewLine, output);
			Assert.Contains("cdup successful", output);
			Assert.Matches(@"d[rwx-]{9}.* sub", output);
			Assert.Contains("sub removed", output);
			Assert.Contains("Failed to change directory", output);
			Assert.False(Directory.Exists(Remote("sub")));
		}

		[Fact]
		public void PutGetAppendRenameDelete()
		{
			byte[] data = new byte[70000];
			new Random(1).NextBytes(data);
			File.WriteAllBytes(Path.Combine(localDir, "data.bin"), data);
			Directory.CreateDirectory(Path.Combine(localDir, "in"));
			File.WriteAllText(Path.Combine(localDir, "in", "text.txt"), "one\ntwo\n");
			string output = Run("binary", "put data.bin", "append data.bin", "get data.bin back.bin",
				"ascii", "put in/text.txt", "get text.txt back.txt", "binary", "rename data.bin moved.bin", "delete text.txt");
			Assert.Contains("Successfully uploaded file", output);
			Assert.Equal(140000, new FileInfo(Remote("moved.bin")).Length);
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(localDir, "back.bin"))[70000..]);
			Assert.Equal("one" + Environment.NewLine + "two" + Environment.NewLine, File.ReadAllText(Path.Combine(localDir, "back.txt")));
			Assert.Contains("data.bin renamed to moved.bin", output);
			Assert.False(File.Exists(Remote("text.txt")));
		}

		[Fact]
		public void MultipleFilesByWildcard()
		{
			foreach (string name in new[] { "a.dat", "b.dat", "c.txt", "d.dat.dat" })
				File.WriteAllText(Path.Combine(localDir, name), name);
			Run("mput *.dat");
			Assert.True(File.Exists(Remote("a.dat")) && File.Exists(Remote("b.dat")) && !File.Exists(Remote("c.txt")));
			foreach (string name in new[] { "a.dat", "b.dat", "d.dat.dat" })
				File.Delete(Path.Combine(localDir, name));
			Assert.Contains("Successfully downloaded files", Run("mget *.dat"));
			Assert.Equal("b.dat", File.ReadAllText(Path.Combine(localDir, "b.dat")));
			Assert.Equal("d.dat.dat", File.ReadAllText(Path.Combine(localDir, "d.dat.dat")));
			Assert.Contains("Successfully deleted files", Run("mdelete *.dat"));
			Assert.Empty(Directory.GetFiles(Path.Combine(TestServers.Home, remoteDir)));
		}

		[Fact]
		public void SiteQuoteAndQuit()
		{
			File.WriteAllText(Path.Combine(localDir, "f.txt"), "x");
			string output = Run("put f.txt", "site chmod 600 f.txt", "site nosuch", "quote SYST", "quit", "pwd");
			Assert.Contains("site succeeded", output);
			Assert.Contains("site failed", output);
			Assert.Contains("UNIX", output);
			Assert.Contains("Closed connection", output);
			Assert.Contains("Not connected", output);
			Assert.False(engine.Ftp.IsConnected);
			Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Remote("f.txt")));
		}
	}
}
