using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using ConnectionPooling;
using EnterpriseDT.Net.Ftp;
using Xunit;

namespace FtpShell.Tests
{
	/// <summary>
	/// SecureFTPConnection's (ExFTPConnection's) jobs (asynchronous calls, the pool, synchronisation, directory trees, XML
	/// settings) against the loopback vsftpd, each connection begun behind the licence check.
	/// </summary>
	public class ConnectionJobsTests : IDisposable
	{
		private readonly string localRoot = Path.Combine(Path.GetTempPath(), "ex-jobs-" + Guid.NewGuid().ToString("N"));
		private readonly string remoteDir = "ex-jobs-" + Guid.NewGuid().ToString("N");
		private readonly List<ExFTPConnection> connections = new List<ExFTPConnection>();

		public ConnectionJobsTests()
		{
			Directory.CreateDirectory(localRoot);
		}

		public void Dispose()
		{
			foreach (ExFTPConnection conn in connections)
			{
				try { if (conn.IsConnected) conn.Close(); } catch (Exception) { }
			}
			try
			{
				ExFTPConnection cleaner = Connect(NewConnection());
				if (cleaner.DirectoryExists(remoteDir))
					cleaner.DeleteDirectoryTree(remoteDir);
				cleaner.Close();
			}
			catch (Exception) { }
			Directory.Delete(localRoot, true);
		}

		private ExFTPConnection NewConnection()
		{
			ExFTPConnection conn = new SecureFTPConnection();
			conn.Protocol = FileTransferProtocol.FTP;
			conn.ServerAddress = TestServers.Host;
			conn.ServerPort = TestServers.FtpPort;
			conn.UserName = TestServers.User;
			conn.Password = TestServers.Password;
			conn.ConnectMode = FTPConnectMode.PASV;
			conn.Timeout = 20000;
			connections.Add(conn);
			return conn;
		}

		/// <summary>
		/// The steps Connect takes once the licence check has passed: the connection's client
		/// connects past its check, then the connection logs in.
		/// </summary>
		private static ExFTPConnection Connect(ExFTPConnection conn)
		{
			((ExFTPClient)conn.ActiveClient).ConnectAfterLicenseCheck();
			conn.Login();
			conn.PostLogin();
			return conn;
		}

		private string LocalFile(string relativePath, string text)
		{
			string path = Path.Combine(localRoot, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		[Fact]
		public void AsynchronousUploadAndDownloadCallBack()
		{
			ExFTPConnection conn = Connect(NewConnection());
			conn.CreateDirectory(remoteDir);
			string local = LocalFile("up.txt", "asynchronous upload");
			string remote = remoteDir + "/up.txt";

			var done = new ManualResetEvent(false);
			Exception failure = null;
			object seenState = null;
			conn.BeginUploadFile(local, remote, delegate(IAsyncResult ar)
			{
				try { seenState = ar.AsyncState; conn.EndUploadFile(ar); }
				catch (Exception ex) { failure = ex; }
				finally { done.Set(); }
			}, "state");
			Assert.True(done.WaitOne(30000));
			Assert.Null(failure);
			Assert.Equal("state", seenState);

			string back = Path.Combine(localRoot, "back.txt");
			IAsyncResult result = conn.BeginDownloadFile(back, remote, null, null);
			conn.EndDownloadFile(result);
			Assert.Equal("asynchronous upload", File.ReadAllText(back));

			// a close that is not abrupt says QUIT
			var sent = new List<string>();
			conn.CommandSent += delegate(object sender, FTPMessageEventArgs e) { sent.Add(e.Message); };
			conn.EndClose(conn.BeginClose(null, null));
			Assert.Contains("QUIT", sent);
		}

		[Fact]
		public void TwoArgumentUploadRunsTheConnectionsIntegrityCheck()
		{
			ExFTPConnection conn = Connect(NewConnection());
			conn.CreateDirectory(remoteDir);
			conn.IntegrityCheckTransfers = true;
			var sent = new List<string>();
			conn.CommandSent += delegate(object sender, FTPMessageEventArgs e) { sent.Add(e.Message); };
			conn.UploadFile(LocalFile("checked.txt", "checked upload"), remoteDir + "/checked.txt");
			int stor = sent.FindIndex(c => c.StartsWith("STOR"));
			Assert.True(stor >= 0);
			Assert.Contains(sent.GetRange(stor, sent.Count - stor), c => c.StartsWith("SIZE"));
		}

		[Fact]
		public void AsynchronousCallWhoseTaskFailsReportsItToItsCallback()
		{
			ExFTPConnection conn = Connect(NewConnection());
			var done = new ManualResetEvent(false);
			Exception failure = null;
			conn.BeginDownloadFile(Path.Combine(localRoot, "none.txt"), remoteDir + "/missing.txt", delegate(IAsyncResult ar)
			{
				try { conn.EndDownloadFile(ar); }
				catch (Exception ex) { failure = ex; }
				finally { done.Set(); }
			}, null);
			Assert.True(done.WaitOne(30000));
			Assert.IsAssignableFrom<FTPException>(failure);
		}

		[Fact]
		public void ConcurrentTransfersRunThroughThePool()
		{
			ExFTPConnection conn = NewConnection();
			conn.ConcurrentTransferSettings.Enabled = true;
			conn.ConcurrentTransferSettings.MaxConnections = 3;
			Connect(conn);
			conn.CreateDirectory(remoteDir);
			ConnectionPool pool = Pool(conn);
			pool.ResetPool(); // as ExFTPConnection.Connect does after the check
			// the pool's clone connects behind the licence check too, before it is handed a task
			ExFTPConnection clone = pool.AcquireConnection();
			Assert.NotSame(conn, clone);
			connections.Add(clone);
			Connect(clone);
			pool.ReleaseConnection(clone);

			// the clone's events reach the main connection's handlers
			int uploaded = 0;
			conn.Uploaded += delegate { Interlocked.Increment(ref uploaded); };
			var results = new List<IAsyncResult>();
			for (int i = 0; i < 4; i++)
				results.Add(conn.BeginUploadFile(LocalFile("f" + i + ".txt", "file " + i), remoteDir + "/f" + i + ".txt", null, null));
			var used = new HashSet<ExFTPConnection>();
			foreach (IAsyncResult result in results)
			{
				conn.EndUploadFile(result);
				used.Add(((FTPTask)result).Connection);
			}
			Assert.Equal(2, used.Count);
			Assert.Equal(4, uploaded);
			string[] names = conn.GetFiles(remoteDir);
			for (int i = 0; i < 4; i++)
				Assert.Contains(names, n => n.EndsWith("f" + i + ".txt"));
		}

		private static ConnectionPool Pool(ExFTPConnection conn)
		{
			return (ConnectionPool)typeof(ExFTPConnection).GetField("pool", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(conn);
		}

		[Fact]
		public void MainConnectionInThePoolKeepsTheDirectoryANonPooledTaskSets()
		{
			ExFTPConnection conn = NewConnection();
			conn.ConcurrentTransferSettings.Enabled = true;
			conn.ConcurrentTransferSettings.MaxConnections = 1; // the main connection alone
			Connect(conn);
			conn.CreateDirectory(remoteDir);
			Pool(conn).ResetPool();
			IAsyncResult upload, cd;
			// the tasks wait for the connection's lock, so the change of directory is queued
			// behind the pooled upload and runs after it in the same loop
			lock (conn)
			{
				upload = conn.BeginUploadFile(LocalFile("a.txt", "a"), remoteDir + "/a.txt", null, null);
				cd = conn.BeginChangeWorkingDirectory(remoteDir, null, null);
			}
			conn.EndUploadFile(upload);
			conn.EndChangeWorkingDirectory(cd);
			Assert.EndsWith("/" + remoteDir, conn.ServerDirectory);
		}

		[Fact]
		public void PooledTaskWhoseConnectionCannotConnectFailsToItsCaller()
		{
			ExFTPConnection conn = NewConnection();
			conn.ConcurrentTransferSettings.Enabled = true;
			conn.ConcurrentTransferSettings.MaxConnections = 3;
			conn.ConcurrentTransferSettings.FallBackToMainConnection = false;
			Connect(conn);
			Pool(conn).ResetPool();
			// the pool's clone connects through Connect, whose licence check refuses it
			IAsyncResult result = conn.BeginUploadFile(LocalFile("x.txt", "x"), remoteDir + "/x.txt", null, null);
			Assert.True(result.AsyncWaitHandle.WaitOne(30000));
			Assert.Throws<EnterpriseDT.Util.License.NORREMEXLicenseException>(() => conn.EndUploadFile(result));
		}

		[Fact]
		public void SynchroniseLocalAndRemoteBothWaysWithAFilter()
		{
			ExFTPConnection conn = Connect(NewConnection());
			string up = Path.Combine(localRoot, "up");
			LocalFile("up/a.txt", "a");
			LocalFile("up/skip.log", "log");
			LocalFile("up/skip.tmp", "tmp");
			LocalFile("up/kept.log.txt", "kept");
			LocalFile("up/sub/c.txt", "c");

			FTPSyncRules rules = new FTPSyncRules();
			rules.Direction = TransferDirection.UPLOAD;
			rules.IncludeSubdirectories = true;
			rules.FilterType = FTPFilterType.Wildcard;
			rules.FileNameFilter = "*.log,*.tmp";
			rules.IncludeFilesInFilter = false;
			conn.Synchronize(up, remoteDir, rules);

			Assert.True(conn.Exists(remoteDir + "/a.txt"));
			Assert.True(conn.Exists(remoteDir + "/sub/c.txt"));
			Assert.False(conn.Exists(remoteDir + "/skip.log"));
			Assert.False(conn.Exists(remoteDir + "/skip.tmp"));
			Assert.True(conn.Exists(remoteDir + "/kept.log.txt"));

			string down = Path.Combine(localRoot, "down");
			Directory.CreateDirectory(down);
			rules.Direction = TransferDirection.DOWNLOAD;
			conn.Synchronize(down, remoteDir, rules);
			Assert.Equal("a", File.ReadAllText(Path.Combine(down, "a.txt")));
			Assert.Equal("c", File.ReadAllText(Path.Combine(down, "sub", "c.txt")));
		}

		[Fact]
		public void UploadAndDownloadADirectoryTree()
		{
			ExFTPConnection conn = Connect(NewConnection());
			string tree = Path.Combine(localRoot, "tree");
			LocalFile("tree/top.txt", "top");
			LocalFile("tree/one/two/deep.bin", "deep");
			conn.UploadDirectory(tree, remoteDir);

			string copy = Path.Combine(localRoot, "copy");
			conn.DownloadDirectory(copy, remoteDir);
			Assert.Equal("top", File.ReadAllText(Path.Combine(copy, "top.txt")));
			Assert.Equal("deep", File.ReadAllText(Path.Combine(copy, "one", "two", "deep.bin")));

			conn.DeleteDirectoryTree(remoteDir);
			Assert.False(conn.DirectoryExists(remoteDir));
		}

		[Fact]
		public void SettingsSavedToXmlLoadIntoANewConnection()
		{
			ExFTPConnection saved = NewConnection();
			saved.TransferType = FTPTransferType.ASCII;
			saved.MultiTransferSleepTime = 5;
			string file = Path.Combine(localRoot, "settings.xml");
			saved.Save(file);

			ExFTPConnection loaded = new SecureFTPConnection();
			connections.Add(loaded);
			loaded.Load(file);
			Assert.Equal(TestServers.Host, loaded.ServerAddress);
			Assert.Equal(TestServers.FtpPort, loaded.ServerPort);
			Assert.Equal(TestServers.User, loaded.UserName);
			Assert.Equal(FTPTransferType.ASCII, loaded.TransferType);
			Assert.Equal(5, loaded.MultiTransferSleepTime);

			// the loaded settings reach the server
			Connect(loaded);
			Assert.True(loaded.IsConnected);
		}
	}
}
