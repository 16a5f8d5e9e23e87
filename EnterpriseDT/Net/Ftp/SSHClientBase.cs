using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ftp.Ssl;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.License;
using EnterpriseDT.Util.Socks;
using ProxyConnectorFactories;
using ProxyConnectors;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// What <see cref="SSHFTPClient"/> and <see cref="SSHSCPClient"/> share: the SSH connection
	/// (through a proxy if set), authentication, the server's host key check, the licence, the
	/// exec channel, transfer settings and events, and the bulk operations
	/// </summary>
	public abstract class SSHClientBase : IExFileTransferClient
	{
		private static Logger log = Logger.GetLogger("SSHClientBase");

		private string remoteHost;
		/// <summary>
		/// Default port shared with SSHSCPClient.
		/// </summary>
		private int controlPort = SSHSCPClient.DEFAULT_PORT;
		private string userName;
		private string password;
		private SocksContext socks;
		private ProxySettings proxySettings = new ProxySettings();
		private SecureFTPCompatibilityFlags serverCompatibility;
		private SecureFTPServerValidationType serverValidation = SecureFTPServerValidationType.Automatic;
		/// <summary>
		/// Two minutes. Zero or less waits without limit.
		/// </summary>
		private int timeout = 120000;
		private int tcpBufferSize = -1;
		private AuthenticationType authenticationMethod = AuthenticationType.Password;
		private string clientPrivateKeyFile;
		private byte[] clientPrivateKeyBytes;
		private string clientPrivateKeyPassphrase;
		private SSHAuthPrompt[] kbiPrompts;
		private KnownHostsManager knownHosts = new KnownHostsManager();
		private bool retryAuth = true;
		private SSHKeyExchangeMethod preferredKeyExchangeMethods;
		private SSHPublicKeyAlgorithm preferredHostKeyAlgorithms;
		private SSHCipherAlgorithm preferredCipherAlgorithms;
		/// <summary>
		/// Compression is off by default and, unlike the other algorithm sets, is not reordered
		/// against the defaults.
		/// </summary>
		private SSHCompressionAlgorithm preferredCompressionAlgorithms = SSHCompressionAlgorithm.None;
		private SSHMACAlgorithm preferredMACAlgorithms;
		private int windowSize;
		private int maxPacketSize;
		private bool sendInitialWindowAdjust = true;
		private FTPTransferType transferType = FTPTransferType.BINARY;
		private Encoding dataEncoding = Encoding.ASCII;
		private bool showHiddenFiles = false;
		private bool closeStreamsAfterTransfer = true;
		private bool deleteOnFailure = true;
		/// <summary>
		/// Matches the default maxPacketSize of 32700.
		/// </summary>
		private int transferBufferSize = 32700;
		private long transferNotifyInterval = 4096;
		private bool transferNotifyListings = false;
		private bool detectTransferMode = true;
		private ILogTag logTag;
		private string owner;
		private string key;
		internal LicenseProperties LicenseInfo;
		/// <summary>
		/// Created over this client, so bulk operations reach the server through its own
		/// single-file methods.
		/// </summary>
		private BulkOperations multiFTP;

		internal BandwidthThrottler throttler;
		internal bool resume = false;
		internal long resumeOffset = 0;
		/// <summary>
		/// Volatile so that a cancel set from another thread is seen by a running transfer. Cleared
		/// at the start of each transfer.
		/// </summary>
		internal volatile bool cancelTransfer = false;

		internal SSH2Connection connection;
		internal SSHConnectionReceiver connectionReceiver;

		public event FTPMessageHandler CommandSent;
		public event FTPMessageHandler ReplyReceived;
		public event ServerValidationHandler ValidatingServer;
		public event BytesTransferredHandler BytesTransferred;
		public event TransferHandler TransferStartedEx;
		public event TransferHandler TransferCompleteEx;

		internal SSHClientBase()
		{
			// Algorithm preferences start as the connection defaults, so an untouched client
			// offers the same sets.
			SSHConnectionParameter p = new SSHConnectionParameter();
			preferredKeyExchangeMethods = KeyExchangeMethodConverter.Convert(p.PreferableKeyExchangeMethods);
			preferredHostKeyAlgorithms = PublicKeyAlgorithmConverter.Convert(p.PreferableHostKeyAlgorithms);
			preferredCipherAlgorithms = CipherAlgorithmConverter.Convert(p.PreferableCipherAlgorithms);
			preferredMACAlgorithms = MACAlgorithmConverter.Convert(p.PreferableMACAlgorithms);
			windowSize = 131071;
			maxPacketSize = 32700;
			multiFTP = new BulkOperations(this);
		}

		// ---------------------------------------------------------------- settings

		public string RemoteHost { get { return remoteHost; } set { CheckNotConnected(); remoteHost = value; } }
		/// <summary>
		/// Host, port, SOCKS and proxy cannot change while connected. Settings copied into the
		/// parameters take effect at the next Connect.
		/// </summary>
		public int ControlPort { get { return controlPort; } set { CheckNotConnected(); controlPort = value; } }
		public string UserName { get { return userName; } set { userName = value; } }
		public string Password { get { return password; } set { password = value; } }
		public SocksContext SocksContext { get { return socks; } set { CheckNotConnected(); socks = value; } }
		public ProxySettings ProxySettings { get { return proxySettings; } set { CheckNotConnected(); proxySettings = value; } }
		public SecureFTPCompatibilityFlags ServerCompatibility { get { return serverCompatibility; } set { serverCompatibility = value; } }
		public SecureFTPServerValidationType ServerValidation { get { return serverValidation; } set { serverValidation = value; } }
		/// <summary>Milliseconds to wait for each reply; 0 waits without limit</summary>
		public int Timeout { get { return timeout; } set { timeout = value; } }
		/// <summary>Send and receive buffer size of the socket; not set when not positive</summary>
		public int TCPBufferSize { get { return tcpBufferSize; } set { tcpBufferSize = value; } }
		public AuthenticationType AuthenticationMethod { get { return authenticationMethod; } set { authenticationMethod = value; } }
		public string ClientPrivateKeyFile { get { return clientPrivateKeyFile; } set { clientPrivateKeyFile = value; } }
		public byte[] ClientPrivateKeyBytes { get { return clientPrivateKeyBytes; } set { clientPrivateKeyBytes = value; } }
		public string ClientPrivateKeyPassphrase { get { return clientPrivateKeyPassphrase; } set { clientPrivateKeyPassphrase = value; } }
		/// <summary>Answers to keyboard-interactive prompts; prompts not matched get the password</summary>
		public SSHAuthPrompt[] KBIPrompts { get { return kbiPrompts; } set { kbiPrompts = value; } }
		public KnownHostsManager KnownHosts { get { return knownHosts; } set { knownHosts = value; } }
		/// <summary>When password authentication is refused, try keyboard-interactive once</summary>
		public bool RetryAuth { get { return retryAuth; } set { retryAuth = value; } }
		public SSHKeyExchangeMethod PreferredKeyExchangeMethods { get { return preferredKeyExchangeMethods; } set { preferredKeyExchangeMethods = value; } }
		public SSHPublicKeyAlgorithm PreferredHostKeyAlgorithms { get { return preferredHostKeyAlgorithms; } set { preferredHostKeyAlgorithms = value; } }
		public SSHCipherAlgorithm PreferredCipherAlgorithms { get { return preferredCipherAlgorithms; } set { preferredCipherAlgorithms = value; } }
		public SSHCompressionAlgorithm PreferredCompressionAlgorithms { get { return preferredCompressionAlgorithms; } set { preferredCompressionAlgorithms = value; } }
		public SSHMACAlgorithm PreferredMACAlgorithms { get { return preferredMACAlgorithms; } set { preferredMACAlgorithms = value; } }
		/// <summary>Window offered to the server on each channel</summary>
		public int WindowSize { get { return windowSize; } set { windowSize = value; } }
		/// <summary>Largest data packet the server may send on a channel</summary>
		public int MaxPacketSize { get { return maxPacketSize; } set { maxPacketSize = value; } }
		/// <summary>Kept for the connection's settings; channels adjust their window as data arrives</summary>
		public bool SendInitialWindowAdjust { get { return sendInitialWindowAdjust; } set { sendInitialWindowAdjust = value; } }
		public FTPTransferType TransferType { get { return transferType; } set { transferType = value; } }
		public Encoding DataEncoding { get { return dataEncoding; } set { dataEncoding = value; } }
		public bool ShowHiddenFiles { get { return showHiddenFiles; } set { showHiddenFiles = value; } }
		public bool CloseStreamsAfterTransfer { get { return closeStreamsAfterTransfer; } set { closeStreamsAfterTransfer = value; } }
		public bool DeleteOnFailure { get { return deleteOnFailure; } set { deleteOnFailure = value; } }
		public int TransferBufferSize { get { return transferBufferSize; } set { transferBufferSize = value; } }
		public long TransferNotifyInterval { get { return transferNotifyInterval; } set { transferNotifyInterval = value; } }
		public bool TransferNotifyListings { get { return transferNotifyListings; } set { transferNotifyListings = value; } }
		public bool DetectTransferMode { get { return detectTransferMode; } set { detectTransferMode = value; } }
		public int CountBeforeSleep { get { return multiFTP.CountBeforeSleep; } set { multiFTP.CountBeforeSleep = value; } }
		public bool SleepEnabled { get { return multiFTP.SleepEnabled; } set { multiFTP.SleepEnabled = value; } }
		public int SleepTime { get { return multiFTP.SleepTime; } set { multiFTP.SleepTime = value; } }
		public ILogTag LogTag { get { return logTag; } set { logTag = value; } }

		/// <summary>Bytes per second at most; 0 or less for no limit</summary>
		public int MaxTransferRate
		{
			// Reads -1 when unlimited, even after setting 0.
			get { return throttler == null ? -1 : throttler.Threshold; }
			// Each set makes a new throttler, dropping the old one's state.
			set { throttler = value > 0 ? new BandwidthThrottler(value) : null; }
		}

		/// <summary>The server's version line, once connected</summary>
		public string[] WelcomeMessage
		{
			get { return IsConnected ? new string[] { connection.ConnectionInfo.ServerVersionString } : null; }
		}

		public bool IsConnected
		{
			// A connection the server closed counts as not connected, though it stays set until
			// Quit or QuitImmediately.
			get { return connection != null && !connection.IsClosed; }
		}

		public bool IsResuming
		{
			get { return resume; }
		}

		// ---------------------------------------------------------------- licence

		public virtual string LicenseOwner { get { return owner; } set { owner = value; } }
		public virtual string LicenseKey { get { return key; } set { key = value; } }

		/// <summary>
		/// Owner and key are checked at the next Connect
		/// </summary>
		public void Unlock(string owner, string key)
		{
			this.owner = owner;
			this.key = key;
		}

		internal virtual void CheckLicense()
		{
			LicenseInfo = new LicenseProperties(owner, key);
			// Any one of these products satisfies the check.
			NorremexProduct[] reqs = {NorremexProduct.NorremexFTPnetPRO,
								 NorremexProduct.NorremexFTPnetExpress,
								 NorremexProduct.NorremexFTPnetCompact};
			LicenseInfo.CheckLicense(GetType().Name, reqs);
		}

		// ---------------------------------------------------------------- connection

		/// <summary>
		/// Checks the licence, then connects, checks the server's host key and logs in
		/// </summary>
		public virtual void Connect()
		{
			// The licence is checked before any socket is opened.
			CheckLicense();
			ConnectAfterLicenseCheck();
		}

		/// <summary>
		/// The part of Connect after the licence check
		/// </summary>
		internal void ConnectAfterLicenseCheck()
		{
			// Order: not connected, host set, parameters built (a missing key throws here), socket
			// opened, host key checked and login done, then OnConnected.
			CheckNotConnected();
			if (remoteHost == null)
				throw new FTPException("RemoteHost not set.");
			SSHConnectionParameter p = CreateParameters();
			try
			{
				connection = Open(p);
			}
			catch (SSHAuthenticationException)
			{
				// Only a refused password login is retried, once, on a new socket with the same
				// password. Only these parameters change, so the next Connect tries password
				// again.
				if (!retryAuth || p.AuthenticationType != AuthenticationType.Password)
					throw;
				log.Info("Password authentication refused; retrying with keyboard-interactive");
				p.AuthenticationType = AuthenticationType.KeyboardInteractive;
				connection = Open(p);
			}
			try
			{
				// If the subclass setup fails, the connection is closed, so IsConnected is never
				// left true on a half-made client.
				OnConnected();
			}
			catch (Exception)
			{
				QuitImmediately();
				throw;
			}
		}

		/// <summary>
		/// Opens what the client works through (the SFTP subsystem) once logged in
		/// </summary>
		internal virtual void OnConnected()
		{
		}

		private SSHConnectionParameter CreateParameters()
		{
			SSHConnectionParameter p = new SSHConnectionParameter();
			p.Host = remoteHost;
			p.Port = controlPort;
			p.UserName = userName;
			p.Password = password;
			p.AuthenticationType = authenticationMethod;
			// Negative values also wait without limit.
			p.Timeout = timeout > 0 ? timeout : System.Threading.Timeout.Infinite;
			p.WindowSize = windowSize;
			p.MaxPacketSize = maxPacketSize;
			p.PreferableKeyExchangeMethods = Order(p.PreferableKeyExchangeMethods, KeyExchangeMethodConverter.Convert(preferredKeyExchangeMethods));
			p.PreferableHostKeyAlgorithms = Order(p.PreferableHostKeyAlgorithms, PublicKeyAlgorithmConverter.Convert(preferredHostKeyAlgorithms));
			p.PreferableCipherAlgorithms = Order(p.PreferableCipherAlgorithms, CipherAlgorithmConverter.Convert(preferredCipherAlgorithms));
			p.PreferableMACAlgorithms = Order(p.PreferableMACAlgorithms, MACAlgorithmConverter.Convert(preferredMACAlgorithms));
			// Compression takes the converter's order without merging against the defaults.
			p.PreferableCompressionAlgorithms = CompressionAlgorithmConverter.Convert(preferredCompressionAlgorithms);
			if (authenticationMethod == AuthenticationType.PublicKey)
			{
				// Key bytes take precedence over the key file.
				if (clientPrivateKeyBytes != null)
					p.IdentityKey = new PrivateKeyFactory().GetKeyPair(clientPrivateKeyBytes, clientPrivateKeyPassphrase);
				else if (clientPrivateKeyFile != null)
					p.IdentityKey = new PrivateKeyFactory().GetKeyPair(clientPrivateKeyFile, clientPrivateKeyPassphrase);
				else
					throw new SFTPException("ClientPrivateKeyFile or ClientPrivateKeyBytes must be set for public key authentication");
			}
			// Called with the server's host key during the handshake.
			p.KeyCheck = CheckHostKey;
			return p;
		}

		/// <summary>
		/// The chosen algorithms: those of the default list in its order, then any others chosen
		/// </summary>
		private static T[] Order<T>(T[] defaults, T[] chosen)
		{
			// Example: defaults [A, B, C, D] and chosen [D, B, E] give [B, D, E]. A chosen value
			// appears once, and nothing chosen gives an empty list.
			List<T> list = new List<T>();
			foreach (T a in defaults)
				if (Array.IndexOf(chosen, a) >= 0)
					list.Add(a);
			foreach (T a in chosen)
				if (!list.Contains(a))
					list.Add(a);
			return list.ToArray();
		}

		private SSH2Connection Open(SSHConnectionParameter p)
		{
			log.Debug("Connecting to " + remoteHost + ":" + controlPort);
			// The socket is created for IPv4 only.
			StandardSocket sock = new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logTag);
			ProxyConnector proxy = ProxyConnectorFactory.Create(socks, proxySettings);
			// When a proxy is configured, it makes the connection to the host.
			if (proxy != null)
				proxy.Connect(sock, remoteHost, controlPort);
			else
				sock.Connect(new IPEndPoint(Resolver.GetHostIpAddress(remoteHost), controlPort), timeout);
			// Applied after the connect. Zero or negative leaves the system defaults.
			if (tcpBufferSize > 0)
			{
				sock.Socket.SendBufferSize = tcpBufferSize;
				sock.Socket.ReceiveBufferSize = tcpBufferSize;
			}
			// A new receiver for each attempt replaces the one from an earlier connection.
			connectionReceiver = new SSHConnectionReceiver();
			connectionReceiver.Prompts = kbiPrompts;
			return SSH2Connection.Connect(p, connectionReceiver, sock.Socket);
		}

		/// <summary>
		/// Whether the server's host key is accepted, as ServerValidation says: always (None),
		/// when it is in KnownHosts (Automatic), or when the ValidatingServer handler says so
		/// </summary>
		private bool CheckHostKey(string host, int port, PublicKey key)
		{
			switch (serverValidation)
			{
				case SecureFTPServerValidationType.None:
					return true;
				case SecureFTPServerValidationType.Callback:
					// With no handler attached, the answer is whatever a new
					// ServerValidationEventArgs holds.
					ServerValidationEventArgs e = new ServerValidationEventArgs();
					if (ValidatingServer != null)
						ValidatingServer(this, e);
					return e.IsValid;
				// Automatic and any unlisted value check KnownHosts.
				default:
					return knownHosts.IsKnownHost(host, port, key);
			}
		}

		private void CheckNotConnected()
		{
			if (IsConnected)
				throw new FTPException("The client is already connected");
		}

		internal void CheckConnected()
		{
			if (!IsConnected)
				throw new FTPException("The client is not connected");
		}

		/// <summary>
		/// Closes what OnConnected opened
		/// </summary>
		internal virtual void OnQuitting()
		{
		}

		public void Quit()
		{
			// Returns quietly when not connected. The finally closes the connection even when
			// OnQuitting throws, and that exception still propagates.
			if (connection == null)
				return;
			try
			{
				OnQuitting();
			}
			finally
			{
				QuitImmediately();
			}
		}

		public void QuitImmediately()
		{
			// Skips OnQuitting. It also clears a connection the server already closed.
			if (connection != null)
				connection.Close();
			connection = null;
		}

		public virtual bool TestConnection()
		{
			// Local state only; nothing is sent to the server.
			return IsConnected;
		}

		// ---------------------------------------------------------------- commands

		/// <summary>
		/// Runs command on the server (exec channel) and returns what it wrote, standard output
		/// and error together
		/// </summary>
		public string ExecuteCommand(string command)
		{
			CheckConnected();
			OnCommandSent(command);
			// Each command gets a new channel.
			ExecChannel channel = new ExecChannel(connection, connection.NextChannelId());
			ExecChannelReceiver receiver = new ExecChannelReceiver();
			connection.OpenSessionChannel(channel, receiver, "exec", command);
			DateTime start = DateTime.Now;
			// Polled every 10 ms from the open. A Timeout of zero or less waits for completion
			// without limit.
			while (!receiver.CommandComplete)
			{
				if (timeout > 0 && (DateTime.Now - start).TotalMilliseconds > timeout)
					throw new SFTPException("Timed out waiting for command '" + command + "'");
				System.Threading.Thread.Sleep(10);
			}
			string result = receiver.CommandResult;
			channel.Close();
			// Output on standard error is only logged, and the text is returned either way.
			if (!receiver.CommandSuccess)
				log.Debug("Command '" + command + "' wrote to standard error");
			OnReplyReceived(result);
			return result;
		}

		internal void OnCommandSent(string command)
		{
			if (CommandSent != null)
				CommandSent(this, new FTPMessageEventArgs(command));
		}

		internal void OnReplyReceived(string reply)
		{
			if (ReplyReceived != null)
				ReplyReceived(this, new FTPMessageEventArgs(reply));
		}

		// ---------------------------------------------------------------- transfers

		internal void OnTransferStarted(TransferEventArgs e)
		{
			// A cancel requested before the transfer starts is discarded.
			cancelTransfer = false;
			if (throttler != null)
				throttler.Reset();
			if (TransferStartedEx != null)
				TransferStartedEx(this, e);
		}

		internal void OnTransferComplete(TransferEventArgs e)
		{
			// Resume state is cleared only here, so a failed transfer leaves it set for a retry.
			resume = false;
			resumeOffset = 0;
			if (TransferCompleteEx != null)
				TransferCompleteEx(this, e);
		}

		/// <summary>
		/// Reports progress each TransferNotifyInterval bytes (and at the end, with last true),
		/// and holds the transfer to MaxTransferRate
		/// </summary>
		internal void OnBytesTransferred(string remoteFile, long count, long offset, ref long lastNotified, bool last)
		{
			if (throttler != null)
				throttler.ThrottleTransfer(count);
			// Example with an interval of 4096: counts 1000, 5000 and 9200 notify at 5000 and at
			// 9200, which is 4200 past the last. last always notifies.
			if (BytesTransferred != null && (last || count - lastNotified >= transferNotifyInterval))
			{
				lastNotified = count;
				BytesTransferred(this, new BytesTransferredEventArgs(remoteFile, count, offset));
			}
		}

		/// <summary>
		/// Copies a remote file into a local one, deleting the local file on failure when
		/// DeleteOnFailure is set
		/// </summary>
		public void Get(string localPath, string remoteFile)
		{
			// When resuming, the remote read starts at the local file's length, for example 10240
			// for a 10 KB partial file.
			bool append = resume;
			Stream dest = new FileStream(localPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
			if (append)
				ResumeDownload(dest.Length);
			try
			{
				Get(dest, remoteFile, new TransferEventArgs(localPath, remoteFile, TransferDirection.DOWNLOAD, transferType), false);
			}
			catch (Exception)
			{
				dest.Close();
				// A resumed file keeps its partial content on failure. A new file is deleted,
				// including when the failure is not being connected.
				if (deleteOnFailure && !append)
					File.Delete(localPath);
				throw;
			}
			dest.Close();
		}

		public void Get(Stream destStream, string remoteFile)
		{
			// The caller's stream is closed only when CloseStreamsAfterTransfer is set.
			Get(destStream, remoteFile, new TransferEventArgs(destStream, remoteFile, TransferDirection.DOWNLOAD, transferType), closeStreamsAfterTransfer);
		}

		public byte[] Get(string remoteFile)
		{
			// The whole file is held in memory.
			MemoryStream dest = new MemoryStream();
			Get(dest, remoteFile, new TransferEventArgs(dest, remoteFile, TransferDirection.DOWNLOAD, transferType), false);
			return dest.ToArray();
		}

		private void Get(Stream dest, string remoteFile, TransferEventArgs e, bool closeStream)
		{
			CheckConnected();
			OnTransferStarted(e);
			try
			{
				GetStream(dest, remoteFile);
			}
			finally
			{
				if (closeStream)
					dest.Close();
			}
			OnTransferComplete(e);
		}

		public void Put(string localPath, string remoteFile)
		{
			Put(localPath, remoteFile, false);
		}

		public void Put(string localPath, string remoteFile, bool append)
		{
			// The local file is opened before the connection is checked, and using closes it
			// either way.
			using (Stream src = new FileStream(localPath, FileMode.Open, FileAccess.Read))
				Put(src, remoteFile, append, new TransferEventArgs(localPath, remoteFile, TransferDirection.UPLOAD, transferType), false);
		}

		public void Put(byte[] bytes, string remoteFile)
		{
			Put(bytes, remoteFile, false);
		}

		public void Put(byte[] bytes, string remoteFile, bool append)
		{
			MemoryStream src = new MemoryStream(bytes);
			Put(src, remoteFile, append, new TransferEventArgs(src, remoteFile, TransferDirection.UPLOAD, transferType), false);
		}

		public long Put(Stream srcStream, string remoteFile)
		{
			return Put(srcStream, remoteFile, false);
		}

		public long Put(Stream srcStream, string remoteFile, bool append)
		{
			return Put(srcStream, remoteFile, append, new TransferEventArgs(srcStream, remoteFile, TransferDirection.UPLOAD, transferType), closeStreamsAfterTransfer);
		}

		private long Put(Stream src, string remoteFile, bool append, TransferEventArgs e, bool closeStream)
		{
			CheckConnected();
			OnTransferStarted(e);
			long count;
			try
			{
				// Resume also turns an upload into an append. resumeOffset is not used for
				// uploads.
				count = PutStream(src, remoteFile, append || resume);
			}
			finally
			{
				if (closeStream)
					src.Close();
			}
			OnTransferComplete(e);
			return count;
		}

		/// <summary>
		/// Copies remoteFile into dest
		/// </summary>
		internal abstract void GetStream(Stream dest, string remoteFile);

		/// <summary>
		/// Copies src into remoteFile, or onto its end when append; returns the bytes sent
		/// </summary>
		internal abstract long PutStream(Stream src, string remoteFile, bool append);

		/// <summary>
		/// The next transfer continues a partial one: a Get appends to the local file, a Put
		/// to the remote one
		/// </summary>
		public void Resume()
		{
			// Only the flag is set. Get takes its offset from the local file's length.
			resume = true;
		}

		/// <summary>
		/// The next Get starts at offset in the remote file
		/// </summary>
		public void ResumeDownload(long offset)
		{
			resume = true;
			resumeOffset = offset;
		}

		public void CancelResume()
		{
			resume = false;
			resumeOffset = 0;
		}

		public void CancelTransfer()
		{
			cancelTransfer = true;
		}

		// ---------------------------------------------------------------- files

		public abstract void ChDir(string dir);
		public abstract void CdUp();
		public abstract string Pwd();
		public abstract void MkDir(string dir);
		public abstract void RmDir(string dir);
		public abstract void Delete(string remoteFile);
		public abstract void Rename(string from, string to);
		public abstract long Size(string remoteFile);
		public abstract DateTime ModTime(string remoteFile);
		public abstract void SetModTime(string remoteFile, DateTime modTime);
		public abstract bool Exists(string remoteFile);
		public abstract string[] Dir(string dirname, bool full);
		public abstract FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback);
		public abstract uint GetRemoteCRC(string path, long offset, int length);

		public string[] Dir()
		{
			return Dir(".", false);
		}

		public string[] Dir(string dirname)
		{
			return Dir(dirname, false);
		}

		public FTPFile[] DirDetails()
		{
			return DirDetails(".");
		}

		public FTPFile[] DirDetails(string dirname)
		{
			return DirDetails(dirname, (FTPFileCallback)null);
		}

		public FTPFile[] DirDetails(string directory, bool includeSubdirectories)
		{
			// Recursive listing goes through the bulk operations.
			return includeSubdirectories ? multiFTP.DirDetails(directory) : DirDetails(directory);
		}

		public uint GetLocalCRC(string path, long offset, int length)
		{
			return new EnterpriseDT.Util.CRC32().CalculateCRC(path, offset, length);
		}

		// ---------------------------------------------------------------- bulk operations

		public void MultipleDelete(string wildcard) { multiFTP.DeleteFilesCurrentDir(wildcard); }
		public void MultipleDelete(FileFilter filter) { multiFTP.DeleteFilesCurrentDir(filter); }
		public void MultipleDelete(string remoteDir, string wildcard, bool recurse) { multiFTP.DeleteFiles(remoteDir, wildcard, recurse); }
		public void MultipleDelete(string remoteDir, FileFilter filter, bool recurse) { multiFTP.DeleteFiles(remoteDir, filter, recurse); }
		public void MultipleDeleteDirectories(string remoteDir) { multiFTP.Delete(remoteDir); }
		/// <summary>
		/// DetectTransferMode is read on each bulk call.
		/// </summary>
		public void MultiplePut(string localDir, string wildcard) { multiFTP.PutFilesIntoCurrentDir(localDir, wildcard, detectTransferMode); }
		public void MultiplePut(string localDir, FileFilter filter) { multiFTP.PutFilesIntoCurrentDir(localDir, filter, detectTransferMode); }
		public void MultiplePut(string localDir, string remoteDir, string wildcard, bool recurse) { multiFTP.Put(localDir, remoteDir, wildcard, detectTransferMode, recurse); }
		public void MultiplePut(string localDir, string remoteDir, FileFilter filter, bool recurse) { multiFTP.Put(localDir, remoteDir, filter, detectTransferMode, recurse); }
		public void MultipleGet(string localDir, string wildcard) { multiFTP.GetFilesFromCurrentDir(localDir, wildcard, detectTransferMode); }
		public void MultipleGet(string localDir, FileFilter filter) { multiFTP.GetFilesFromCurrentDir(localDir, filter, detectTransferMode); }
		public void MultipleGet(string localDir, string remoteDir, string wildcard, bool recurse) { multiFTP.Get(localDir, remoteDir, wildcard, detectTransferMode, recurse); }
		public void MultipleGet(string localDir, string remoteDir, FileFilter filter, bool recurse) { multiFTP.Get(localDir, remoteDir, filter, detectTransferMode, recurse); }
	}
}
