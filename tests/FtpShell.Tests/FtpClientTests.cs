using System;
using System.Linq;
using System.Text;
using EnterpriseDT.Net.Ftp;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// Plain FTP through FTPConnection over an ExFTPClient connected past its licence check,
	/// against the loopback vsftpd. Each test works in a directory of its own.
	/// </summary>
	public class FtpClientTests
	{
		private static ExFTPClient ConnectClient()
		{
			var client = new ExFTPClient();
			client.RemoteHost = TestServers.Host;
			client.RemotePort = TestServers.FtpPort;
			client.Timeout = 10000;
			client.ConnectAfterLicenseCheck();
			return client;
		}

		private static FTPConnection Open(FTPConnectMode mode = FTPConnectMode.PASV)
		{
			var ftp = new FTPConnection(ConnectClient());
			ftp.UserName = TestServers.User;
			ftp.Password = TestServers.Password;
			ftp.ConnectMode = mode;
			ftp.Login();
			ftp.PostLogin();
			string dir = "t-" + Guid.NewGuid().ToString("N").Substring(0, 12);
			ftp.CreateDirectory(dir);
			ftp.ChangeWorkingDirectory(dir);
			return ftp;
		}

		[Fact]
		public void ConnectAndLogIn()
		{
			var ftp = new FTPConnection(ConnectClient());
			ftp.UserName = TestServers.User;
			ftp.Password = TestServers.Password;
			ftp.Login();
			ftp.PostLogin();
			Assert.True(ftp.IsConnected);
			Assert.StartsWith("220", ftp.WelcomeMessage[0]);
			Assert.Equal(TestServers.Home, ftp.ServerDirectory);
			ftp.Close();
			Assert.False(ftp.IsConnected);
		}

		[Fact]
		public void MakeChangeAndRemoveDirectories()
		{
			var ftp = Open();
			string top = ftp.ServerDirectory;
			ftp.CreateDirectory("sub");
			ftp.ChangeWorkingDirectory("sub");
			Assert.Equal(top + "/sub", ftp.ServerDirectory);
			ftp.ChangeWorkingDirectoryUp();
			Assert.Equal(top, ftp.GetWorkingDirectory());
			ftp.DeleteDirectory("sub");
			Assert.False(ftp.DirectoryExists("sub"));
			ftp.Close();
		}

		[Fact]
		public void PutThenGetBinaryGivesSameBytes()
		{
			var ftp = Open();
			var bytes = new byte[100000];
			new Random(1).NextBytes(bytes);
			ftp.UploadByteArray(bytes, "data.bin");
			Assert.Equal(bytes, ftp.DownloadByteArray("data.bin"));
			Assert.Equal(bytes.Length, ftp.GetSize("data.bin"));
			ftp.Close();
		}

		[Fact]
		public void AsciiTransfersSendCrLfAndGiveBackLocalLineEnds()
		{
			var ftp = Open();
			ftp.TransferType = FTPTransferType.ASCII;
			ftp.UploadByteArray(Encoding.ASCII.GetBytes("one\ntwo\n"), "text.txt");
			Assert.Equal("one\ntwo\n", Encoding.ASCII.GetString(ftp.DownloadByteArray("text.txt")));
			ftp.TransferType = FTPTransferType.BINARY;
			Assert.Equal("one\r\ntwo\r\n", Encoding.ASCII.GetString(ftp.DownloadByteArray("text.txt")));
			ftp.Close();
		}

		[Fact]
		public void ListingIsParsedIntoNamesSizesAndDirectories()
		{
			var ftp = Open();
			ftp.UploadByteArray(new byte[123], "a file.txt");
			ftp.CreateDirectory("folder");
			FTPFile[] files = ftp.GetFileInfos();
			FTPFile file = files.Single(f => f.Name == "a file.txt");
			Assert.Equal(123, file.Size);
			Assert.False(file.Dir);
			Assert.True(files.Single(f => f.Name == "folder").Dir);
			Assert.Contains("a file.txt", ftp.GetFiles());
			ftp.Close();
		}

		[Fact]
		public void RenameAndDelete()
		{
			var ftp = Open();
			ftp.UploadByteArray(new byte[] { 1, 2, 3 }, "old.bin");
			ftp.RenameFile("old.bin", "new.bin");
			Assert.False(ftp.Exists("old.bin"));
			Assert.True(ftp.Exists("new.bin"));
			ftp.DeleteFile("new.bin");
			Assert.False(ftp.Exists("new.bin"));
			ftp.Close();
		}

		[Fact]
		public void SiteAndQuote()
		{
			var ftp = Open();
			ftp.UploadByteArray(new byte[] { 1 }, "f.bin");
			Assert.Equal("200", ftp.InvokeSiteCommand("CHMOD", "600", "f.bin").ReplyCode);
			Assert.Equal("500", ftp.InvokeSiteCommand("NOSUCHTHING").ReplyCode);
			Assert.Equal("200", ftp.InvokeFTPCommand("NOOP", null).ReplyCode);
			ftp.Close();
		}

		[Fact]
		public void ActiveModePutAndGet()
		{
			var ftp = Open(FTPConnectMode.ACTIVE);
			var bytes = Encoding.ASCII.GetBytes("active mode data");
			ftp.UploadByteArray(bytes, "active.bin");
			Assert.Equal(bytes, ftp.DownloadByteArray("active.bin"));
			Assert.Contains("active.bin", ftp.GetFiles());
			ftp.Close();
		}

		[Fact]
		public void WrongPasswordIsRefusedWith530()
		{
			var ftp = new FTPConnection(ConnectClient());
			ftp.UserName = TestServers.User;
			ftp.Password = "not-the-password";
			var ex = Assert.Throws<FTPException>(() => ftp.Login());
			Assert.Equal(530, ex.ReplyCode);
			ftp.Close(true);
		}

		[Fact]
		public void MissingRemoteFileGives550()
		{
			var ftp = Open();
			var ex = Assert.Throws<FTPException>(() => ftp.DownloadByteArray("missing.bin"));
			Assert.Equal(550, ex.ReplyCode);
			Assert.True(ftp.IsConnected);
			ftp.Close();
		}
	}
}
