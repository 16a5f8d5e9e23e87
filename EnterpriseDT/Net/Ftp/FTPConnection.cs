using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A connection to an FTP server as a component: its settings as properties, its
	/// operations as methods (run on <see cref="ActiveClient"/>), and events for what
	/// happens on it.
	/// </summary>
	/// <example><code>
	/// FTPConnection ftp = new FTPConnection();
	/// ftp.ServerAddress = "myhost";
	/// ftp.UserName = "me";
	/// ftp.Password = "secret";
	/// ftp.Connect();
	/// ftp.DownloadFile("local.txt", "remote.txt");
	/// ftp.Close();
	/// </code></example>
	public class FTPConnection : Component
	{
		private Logger log = Logger.GetLogger("FTPConnection");

		/// <summary>
		/// Counts the connections made in this process, for their instance numbers.
		/// </summary>
		private static int instanceCount = 0;
		private static object instanceCountLock = new object();

		/// <summary>
		/// The FTP client.
		/// </summary>
		protected internal FTPClient ftpClient;

		/// <summary>
		/// The protocol in use.
		/// </summary>
		protected internal FileTransferProtocol ftpType = FileTransferProtocol.FTP;

		/// <summary>
		/// Held while an operation runs on the client, so that operations don't interleave.
		/// </summary>
		protected internal object clientLock = new object();

		/// <summary>
		/// Whether events are raised.
		/// </summary>
		protected internal bool areEventsEnabled = true;

		/// <summary>
		/// Set while a transfer runs on this connection.
		/// </summary>
		protected internal bool isTransferringData = false;

		/// <summary>
		/// The local working directory (null: the process's).
		/// </summary>
		protected internal string localDir;

		/// <summary>
		/// The server's working directory, as last known (null while unknown).
		/// </summary>
		protected internal string remoteDir;

		protected internal ILogTag logTag;

		private IFileTransferClient activeClient;
		private int instanceNumber;
		private string name;
		private string userName;
		private string password;
		private string accountInfo;
		private bool autoLogin = true;
		private bool autoFeatures = true;
		private bool isLoggedIn = false;
		private bool useGuiThreadIfAvailable = true;
		private bool synchronizePassiveConnections = false;
		private TimeSpan timeDifference = TimeSpan.Zero;
		private FTPTransferType transferType = FTPTransferType.BINARY;
		private bool waitingForTransfer = false;
		private string[] features;

		#region Events

		/// <summary>Occurs when a command is sent to the server</summary>
		public event FTPMessageHandler CommandSent;

		/// <summary>Occurs when a reply is received from the server</summary>
		public event FTPMessageHandler ReplyReceived;

		/// <summary>Occurs every <see cref="TransferNotifyInterval"/> bytes of a transfer</summary>
		public event BytesTransferredHandler BytesTransferred;

		/// <summary>Occurs when a file has been uploaded</summary>
		public event FTPFileTransferEventHandler Uploaded;

		/// <summary>Occurs when a file has been downloaded</summary>
		public event FTPFileTransferEventHandler Downloaded;

		/// <summary>Occurs when a remote file has been deleted</summary>
		public event FTPFileTransferEventHandler Deleted;

		/// <summary>Occurs when a remote file has been renamed</summary>
		public event FTPFileRenameEventHandler RenamedFile;

		/// <summary>Occurs when a remote directory has been created</summary>
		public event FTPDirectoryEventHandler CreatedDirectory;

		/// <summary>Occurs before a remote directory is deleted; a handler may cancel it</summary>
		public event FTPDirectoryEventHandler DeletingDirectory;

		/// <summary>Occurs when a remote directory has been deleted</summary>
		public event FTPDirectoryEventHandler DeletedDirectory;

		/// <summary>Occurs when a remote directory has been listed</summary>
		public event FTPDirectoryListEventHandler DirectoryListed;

		#endregion

		#region Constructors

		/// <summary>
		/// A connection with its own <see cref="FTPClient"/>.
		/// </summary>
		public FTPConnection() : this(new FTPClient())
		{
		}

		/// <summary>
		/// A connection over the client.
		/// </summary>
		protected internal FTPConnection(FTPClient ftpClient)
		{
			lock (instanceCountLock)
			{
				instanceNumber = instanceCount++;
			}
			this.ftpClient = ftpClient;
			this.activeClient = ftpClient;
			ftpClient.CommandSent += new FTPMessageHandler(ftpClient_CommandSent);
			ftpClient.ReplyReceived += new FTPMessageHandler(ftpClient_ReplyReceived);
			ftpClient.BytesTransferred += new BytesTransferredHandler(ftpClient_BytesTransferred);
		}

		/// <summary>
		/// The number of this connection among those made in this process.
		/// </summary>
		public int GetInstanceNumber()
		{
			return instanceNumber;
		}

		#endregion

		#region Properties

		/// <summary>
		/// The client operations run on: the FTP client, or the client of another protocol.
		/// </summary>
		protected internal IFileTransferClient ActiveClient
		{
			get { return activeClient; }
			set { activeClient = value; }
		}

		/// <summary>
		/// The connection's name.
		/// </summary>
		[Category("Connection"), Description("Name of the connection."), DefaultValue(null)]
		public string Name
		{
			get { return name; }
			set
			{
				bool changed = name != value;
				name = value;
				if (changed)
					OnPropertyChanged("Name");
			}
		}

		/// <summary>
		/// The protocol; this class supports plain FTP only.
		/// </summary>
		[Category("Connection"), Description("File transfer protocol to use."), DefaultValue(FileTransferProtocol.FTP)]
		public virtual FileTransferProtocol Protocol
		{
			get { return ftpType; }
			set
			{
				CheckConnection(false);
				if (value != FileTransferProtocol.FTP)
					throw new FTPException("FTPConnection only supports standard FTP.");
				ftpType = value;
			}
		}

		[Category("Connection"), Description("The domain-name or IP address of the FTP server."), DefaultValue(null)]
		public virtual string ServerAddress
		{
			get { return ActiveClient.RemoteHost; }
			set
			{
				bool changed = ServerAddress != value;
				ftpClient.RemoteHost = value;
				if (changed)
					OnPropertyChanged("ServerAddress");
			}
		}

		[Category("Connection"), Description("Port on the server to which to connect."), DefaultValue(21)]
		public virtual int ServerPort
		{
			get { return ActiveClient.ControlPort; }
			set
			{
				bool changed = ServerPort != value;
				ftpClient.ControlPort = value;
				if (changed)
					OnPropertyChanged("ServerPort");
			}
		}

		[Category("Connection"), Description("User-name of account on the server."), DefaultValue(null)]
		public virtual string UserName
		{
			get { return userName; }
			set
			{
				bool changed = userName != value;
				userName = value;
				if (changed)
					OnPropertyChanged("UserName");
			}
		}

		[Category("Connection"), Description("Password of account on the server."), DefaultValue(null)]
		public virtual string Password
		{
			get { return password; }
			set
			{
				bool changed = password != value;
				password = value;
				if (changed)
					OnPropertyChanged("Password");
			}
		}

		[Category("Connection"), Description("Account information sent with ACCT when the server asks for it."), DefaultValue(null)]
		public string AccountInfo
		{
			get { return accountInfo; }
			set
			{
				bool changed = accountInfo != value;
				accountInfo = value;
				if (changed)
					OnPropertyChanged("AccountInfo");
			}
		}

		[Category("Connection"), Description("Whether Connect logs in with UserName and Password."), DefaultValue(true)]
		public bool AutoLogin
		{
			get { return autoLogin; }
			set
			{
				bool changed = autoLogin != value;
				autoLogin = value;
				if (changed)
					OnPropertyChanged("AutoLogin");
			}
		}

		[Category("FTP/FTPS"), Description("Whether the server's features are asked for (FEAT) after logging in."), DefaultValue(true)]
		public bool AutoFeatures
		{
			get { return autoFeatures; }
			set
			{
				bool changed = autoFeatures != value;
				autoFeatures = value;
				if (changed)
					OnPropertyChanged("AutoFeatures");
			}
		}

		[Category("FTP/FTPS"), Description("Connect passive data-channels to the control-channel's address rather than the one in the PASV reply."), DefaultValue(true)]
		public bool AutoPassiveIPSubstitution
		{
			get { return ftpClient.AutoPassiveIPSubstitution; }
			set
			{
				bool changed = AutoPassiveIPSubstitution != value;
				ftpClient.AutoPassiveIPSubstitution = value;
				if (changed)
					OnPropertyChanged("AutoPassiveIPSubstitution");
			}
		}

		[Category("FTP/FTPS"), Description("Active (PORT) or passive (PASV) data-channels."), DefaultValue(FTPConnectMode.PASV)]
		public FTPConnectMode ConnectMode
		{
			get { return ftpClient.ConnectMode; }
			set
			{
				bool changed = ConnectMode != value;
				ftpClient.ConnectMode = value;
				if (changed)
					OnPropertyChanged("ConnectMode");
			}
		}

		[Category("FTP/FTPS"), Description("The local ports active-mode data-channels listen on.")]
		public PortRange ActivePortRange
		{
			get { return ftpClient.ActivePortRange; }
		}

		[Category("FTP/FTPS"), Description("The address sent in PORT commands (null: the local address)."), DefaultValue(null)]
		public IPAddress PublicIPAddress
		{
			get { return ftpClient.ActiveIPAddress; }
			set
			{
				bool changed = !Object.Equals(PublicIPAddress, value);
				ftpClient.ActiveIPAddress = value;
				if (changed)
					OnPropertyChanged("PublicIPAddress");
			}
		}

		[Category("FTP/FTPS"), Description("Serialize the setting up of passive data-channels across connections."), DefaultValue(false)]
		public bool SynchronizePassiveConnections
		{
			get { return synchronizePassiveConnections; }
			set
			{
				bool changed = synchronizePassiveConnections != value;
				synchronizePassiveConnections = value;
				if (changed)
					OnPropertyChanged("SynchronizePassiveConnections");
			}
		}

		[Category("FTP/FTPS"), Description("Check the whole reply code rather than its first digit."), DefaultValue(false)]
		public bool StrictReturnCodes
		{
			get { return ftpClient.StrictReturnCodes; }
			set
			{
				bool changed = StrictReturnCodes != value;
				ftpClient.StrictReturnCodes = value;
				if (changed)
					OnPropertyChanged("StrictReturnCodes");
			}
		}

		[Category("Transfer"), Description("The server's clock minus the local clock.")]
		public TimeSpan TimeDifference
		{
			get { return timeDifference; }
			set
			{
				bool changed = timeDifference != value;
				timeDifference = value;
				if (changed)
					OnPropertyChanged("TimeDifference");
			}
		}

		[Category("Transfer"), Description("ASCII or binary transfers."), DefaultValue(FTPTransferType.BINARY)]
		public FTPTransferType TransferType
		{
			get { return transferType; }
			set
			{
				bool changed = transferType != value;
				lock (clientLock)
				{
					if (IsConnected && isLoggedIn)
						ActiveClient.TransferType = value;
					transferType = value;
				}
				if (changed)
					OnPropertyChanged("TransferType");
			}
		}

		[Category("Transfer"), Description("TCP timeout (in milliseconds) on the underlying sockets (0 means none)."), DefaultValue(120000)]
		public virtual int Timeout
		{
			get { return ActiveClient.Timeout; }
			set
			{
				bool changed = Timeout != value;
				ftpClient.Timeout = value;
				if (changed)
					OnPropertyChanged("Timeout");
			}
		}

		[Category("Transfer"), Description("The size of the application buffers used in reading and writing data."), DefaultValue(32768 - 68)]
		public virtual int TransferBufferSize
		{
			get { return ActiveClient.TransferBufferSize; }
			set
			{
				bool changed = TransferBufferSize != value;
				ftpClient.TransferBufferSize = value;
				if (changed)
					OnPropertyChanged("TransferBufferSize");
			}
		}

		[Category("Transfer"), Description("Determines if stream-based transfer-methods should close the stream once the transfer is completed."), DefaultValue(true)]
		public virtual bool CloseStreamsAfterTransfer
		{
			get { return ActiveClient.CloseStreamsAfterTransfer; }
			set
			{
				bool changed = CloseStreamsAfterTransfer != value;
				ftpClient.CloseStreamsAfterTransfer = value;
				if (changed)
					OnPropertyChanged("CloseStreamsAfterTransfer");
			}
		}

		[Category("Transfer"), Description("The number of bytes transferred between each notification of the BytesTransferred event."), DefaultValue(4096L)]
		public virtual long TransferNotifyInterval
		{
			get { return ActiveClient.TransferNotifyInterval; }
			set
			{
				bool changed = TransferNotifyInterval != value;
				ftpClient.TransferNotifyInterval = value;
				if (changed)
					OnPropertyChanged("TransferNotifyInterval");
			}
		}

		[Category("Transfer"), Description("Controls if BytesTransferred event is triggered during directory listings."), DefaultValue(false)]
		public virtual bool TransferNotifyListings
		{
			get { return ActiveClient.TransferNotifyListings; }
			set
			{
				bool changed = TransferNotifyListings != value;
				ftpClient.TransferNotifyListings = value;
				if (changed)
					OnPropertyChanged("TransferNotifyListings");
			}
		}

		[Category("Transfer"), Description("The character-encoding of listings and ASCII data."), DefaultValue(null)]
		public virtual Encoding DataEncoding
		{
			get { return ActiveClient.DataEncoding; }
			set
			{
				bool changed = DataEncoding != value;
				ftpClient.DataEncoding = value;
				if (changed)
					OnPropertyChanged("DataEncoding");
			}
		}

		[Category("FTP/FTPS"), Description("The character-encoding to use for FTP control commands."), DefaultValue(null)]
		public virtual Encoding CommandEncoding
		{
			get { return ftpClient.ControlEncoding; }
			set
			{
				bool changed = CommandEncoding != value;
				ftpClient.ControlEncoding = value;
				if (changed)
					OnPropertyChanged("CommandEncoding");
			}
		}

		[Category("Transfer"), Description("Controls whether or not a file is deleted when a failure occurs while it is transferred."), DefaultValue(true)]
		public virtual bool DeleteOnFailure
		{
			get { return ActiveClient.DeleteOnFailure; }
			set
			{
				bool changed = DeleteOnFailure != value;
				ftpClient.DeleteOnFailure = value;
				if (changed)
					OnPropertyChanged("DeleteOnFailure");
			}
		}

		[Category("Transfer"), Description("TCP read/write buffer size on the underlying sockets (-1 means use defaults)."), DefaultValue(-1)]
		public virtual int TCPBufferSize
		{
			get { return ftpClient.TCPBufferSize; }
			set
			{
				bool changed = TCPBufferSize != value;
				ftpClient.TCPBufferSize = value;
				if (changed)
					OnPropertyChanged("TCPBufferSize");
			}
		}

		[Category("FTP/FTPS"), Description("Include hidden files in operations that involve directory listings."), DefaultValue(false)]
		public virtual bool ShowHiddenFiles
		{
			get { return ActiveClient.ShowHiddenFiles; }
			set
			{
				bool changed = ShowHiddenFiles != value;
				ftpClient.ShowHiddenFiles = value;
				if (changed)
					OnPropertyChanged("ShowHiddenFiles");
			}
		}

		/// <summary>
		/// The tag written in front of this connection's log lines.
		/// </summary>
		[Browsable(false)]
		public virtual ILogTag LogTag
		{
			get { return logTag; }
			set
			{
				logTag = value;
				ftpClient.LogTag = value;
			}
		}

		[Category("Transfer"), Description("Parses directory listings (null: chosen from the server's system type)."), DefaultValue(null)]
		public FTPFileFactory FileInfoParser
		{
			get { return ftpClient.FTPFileFactory; }
			set { ftpClient.FTPFileFactory = value; }
		}

		[Category("Transfer"), Description("The culture dates in directory listings are read in.")]
		public CultureInfo ParsingCulture
		{
			get { return ftpClient.ParsingCulture; }
			set
			{
				bool changed = !Object.Equals(ParsingCulture, value);
				ftpClient.ParsingCulture = value;
				if (changed)
					OnPropertyChanged("ParsingCulture");
			}
		}

		/// <summary>
		/// Whether the times in listings include seconds.
		/// </summary>
		[Browsable(false)]
		public bool TimeIncludesSeconds
		{
			get { return ftpClient.TimeIncludesSeconds; }
		}

		[Category("Events"), Description("Raise events on the GUI thread if there is one."), DefaultValue(true)]
		public bool UseGuiThreadIfAvailable
		{
			get { return useGuiThreadIfAvailable; }
			set
			{
				bool changed = useGuiThreadIfAvailable != value;
				useGuiThreadIfAvailable = value;
				if (changed)
					OnPropertyChanged("UseGuiThreadIfAvailable");
			}
		}

		/// <summary>
		/// The local working directory, which relative local paths start from.
		/// </summary>
		[Category("Transfer"), Description("The working directory on the local file-system."), DefaultValue(null)]
		public string LocalDirectory
		{
			get { return localDir; }
			set
			{
				bool changed = localDir != value;
				if (value != null && IsConnected && !Directory.Exists(value))
					throw new DirectoryNotFoundException(value);
				localDir = value;
				if (changed)
					OnPropertyChanged("LocalDirectory");
			}
		}

		/// <summary>
		/// The server's working directory: asked with PWD when connected and not yet known;
		/// setting it while connected changes it with CWD.
		/// </summary>
		[Category("Connection"), Description("The working directory on the server."), DefaultValue(null)]
		public string ServerDirectory
		{
			get
			{
				if (remoteDir == null && IsConnected && isLoggedIn)
				{
					lock (clientLock)
					{
						remoteDir = ActiveClient.Pwd();
					}
				}
				return remoteDir;
			}
			set
			{
				if (IsConnected)
					ChangeWorkingDirectory(value);
				else
					remoteDir = value;
			}
		}

		[Browsable(false)]
		public bool IsConnected
		{
			get { return ActiveClient.IsConnected; }
		}

		[Browsable(false)]
		public virtual bool IsTransferring
		{
			get { return isTransferringData; }
		}

		[Browsable(false)]
		public virtual string[] WelcomeMessage
		{
			get { return ActiveClient.WelcomeMessage; }
		}

		/// <summary>
		/// The last reply the server sent.
		/// </summary>
		[Browsable(false)]
		public FTPReply LastValidReply
		{
			get { return ftpClient.LastValidReply; }
		}

		/// <summary>
		/// The library's version.
		/// </summary>
		[Browsable(false)]
		public string Version
		{
			get { return typeof(FTPConnection).Assembly.GetName().Version.ToString(); }
		}

		/// <summary>
		/// When the library was built (the time its assembly was written).
		/// </summary>
		[Browsable(false)]
		public string BuildTimestamp
		{
			get
			{
				string location = typeof(FTPConnection).Assembly.Location;
				if (location == null || location.Length == 0)
					return "unknown";
				return File.GetLastWriteTime(location).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
		}

		#endregion

		#region Connecting and logging in

		/// <summary>
		/// Throws unless connected (or, if shouldBeConnected is false, unless not connected).
		/// </summary>
		protected internal void CheckConnection(bool shouldBeConnected)
		{
			if (shouldBeConnected && !IsConnected)
				throw new FTPException("The connection must be open to perform this operation.");
			if (!shouldBeConnected && IsConnected)
				throw new FTPException("The connection must be closed to perform this operation.");
		}

		/// <summary>
		/// Throws if an FTP-only operation is tried on another protocol (or, with ftpOnly
		/// false, an SFTP-only one on another).
		/// </summary>
		protected virtual void CheckFTPType(bool ftpOnly)
		{
			if (!ftpOnly)
				throw new FTPException("Method/property only valid for SFTP");
		}

		/// <summary>
		/// Connects and, if <see cref="AutoLogin"/> is set, logs in.
		/// </summary>
		public virtual void Connect()
		{
			lock (clientLock)
			{
				bool loggedIn = false;
				try
				{
					if (ServerAddress == null || ServerAddress.Trim() == "")
						throw new ArgumentNullException("ServerAddress");
					OnConnecting();
					ActiveClient.Connect();
					loggedIn = PerformAutoLogin();
					OnConnected(null);
				}
				catch (Exception ex)
				{
					try
					{
						if (ActiveClient.IsConnected)
							ActiveClient.QuitImmediately();
					}
					catch (Exception x)
					{
						log.Error(x.Message, x);
					}
					OnConnected(ex);
					throw;
				}
				if (loggedIn)
					PostLogin();
			}
		}

		/// <summary>
		/// Logs in with UserName and Password if AutoLogin is set; returns whether it did.
		/// </summary>
		protected virtual bool PerformAutoLogin()
		{
			if (!autoLogin)
				return false;
			if (userName == null)
				throw new FTPException("UserName must be set for AutoLogin.");
			Login();
			return true;
		}

		/// <summary>
		/// What follows logging in: the transfer type, the features (FEAT) and the server's
		/// working directory.
		/// </summary>
		public virtual void PostLogin()
		{
			lock (clientLock)
			{
				ActiveClient.TransferType = transferType;
				if (autoFeatures)
				{
					try
					{
						features = ftpClient.Features();
					}
					catch (FTPException ex)
					{
						log.Debug("FEAT not supported: " + ex.Message);
					}
				}
				if (remoteDir != null && remoteDir.Length > 0)
					ActiveClient.ChDir(remoteDir);
				remoteDir = ActiveClient.Pwd();
			}
		}

		/// <summary>
		/// Logs in with UserName and Password (and AccountInfo if asked for).
		/// </summary>
		public virtual void Login()
		{
			lock (clientLock)
			{
				OnLoggingIn(userName, password, false);
				bool succeeded = false;
				try
				{
					FTPReply reply = ftpClient.User(userName);
					if (reply.ReplyCode == "331")
					{
						reply = ftpClient.Password(password);
						if (reply.ReplyCode == "332")
							ftpClient.Account(accountInfo);
					}
					succeeded = true;
				}
				finally
				{
					OnLoggedIn(userName, password, succeeded);
				}
			}
		}

		/// <summary>
		/// Sends the user name (USER), for logging in step by step.
		/// </summary>
		public virtual void SendUserName(string user)
		{
			lock (clientLock)
			{
				OnLoggingIn(user, null, false);
				FTPReply reply = ftpClient.User(user);
				if (reply.ReplyCode == "230")
					OnLoggedIn(user, null, true);
			}
		}

		/// <summary>
		/// Sends the password (PASS), for logging in step by step.
		/// </summary>
		public virtual void SendPassword(string loginPassword)
		{
			lock (clientLock)
			{
				bool succeeded = false;
				try
				{
					ftpClient.Password(loginPassword);
					succeeded = true;
				}
				finally
				{
					OnLoggedIn(userName, loginPassword, succeeded);
				}
			}
		}

		/// <summary>
		/// Sends QUIT and closes the connection.
		/// </summary>
		public void Close()
		{
			Close(false);
		}

		/// <summary>
		/// Closes the connection: with QUIT, or at once if abruptClose is set.
		/// </summary>
		public virtual void Close(bool abruptClose)
		{
			Close(abruptClose, null);
		}

		/// <summary>
		/// Closes the connection, ex being the failure that led to it (if any).
		/// </summary>
		internal virtual void Close(bool abruptClose, Exception ex)
		{
			OnClosing(ex);
			if (!IsConnected)
				return;
			if (abruptClose)
			{
				ActiveClient.QuitImmediately();
			}
			else
			{
				lock (clientLock)
				{
					try
					{
						ActiveClient.Quit();
					}
					catch (Exception x)
					{
						log.Debug("QUIT failed (" + x.Message + ") - closing at once");
						ActiveClient.QuitImmediately();
					}
				}
			}
			isLoggedIn = false;
			remoteDir = null;
		}

		/// <summary>
		/// Called before connecting.
		/// </summary>
		protected internal virtual void OnConnecting()
		{
			log.Debug("Connecting to " + ServerAddress + ":" + ServerPort);
		}

		/// <summary>
		/// Called after connecting, with the exception if it failed.
		/// </summary>
		protected virtual void OnConnected(Exception exception)
		{
			if (exception == null)
				log.Debug("Connected to " + ServerAddress);
			else
				log.Debug("Connection to " + ServerAddress + " failed: " + exception.Message);
		}

		/// <summary>
		/// Called before closing, with the failure that led to it (if any).
		/// </summary>
		protected virtual void OnClosing(Exception ex)
		{
			log.Debug("Closing connection to " + ServerAddress);
		}

		/// <summary>
		/// Called before logging in.
		/// </summary>
		protected internal virtual void OnLoggingIn(string user, string loginPassword, bool hasLoggedIn)
		{
			log.Debug("Logging in as " + user);
		}

		/// <summary>
		/// Called after logging in, with whether it succeeded.
		/// </summary>
		protected internal virtual void OnLoggedIn(string user, string loginPassword, bool hasLoggedIn)
		{
			isLoggedIn = hasLoggedIn;
			log.Debug(hasLoggedIn ? "Logged in as " + user : "Login as " + user + " failed");
		}

		#endregion

		#region Transfers

		/// <summary>
		/// Makes the next transfer resume.
		/// </summary>
		public virtual void ResumeTransfer()
		{
			ActiveClient.Resume();
		}

		/// <summary>
		/// Makes the next transfer resume.
		/// </summary>
		public virtual void ResumeNextTransfer()
		{
			ActiveClient.Resume();
		}

		/// <summary>
		/// Makes the next download resume from the offset.
		/// </summary>
		public virtual void ResumeNextDownload(long offset)
		{
			ActiveClient.ResumeDownload(offset);
		}

		/// <summary>
		/// Stops the transfer in progress.
		/// </summary>
		public virtual void CancelTransfer()
		{
			ActiveClient.CancelTransfer();
		}

		/// <summary>
		/// Marks the connection as busy with a transfer run on another connection (FXP).
		/// </summary>
		internal void SetWaitingForTransfer(bool waiting)
		{
			waitingForTransfer = waiting;
			isTransferringData = waiting;
		}

		public virtual void UploadStream(Stream srcStream, string remoteFile)
		{
			UploadStream(srcStream, remoteFile, false);
		}

		/// <summary>
		/// Uploads a stream (appended to the remote file if append is set).
		/// </summary>
		public virtual void UploadStream(Stream srcStream, string remoteFile, bool append)
		{
			RunUpload(null, remoteFile, delegate { ActiveClient.Put(srcStream, remoteFile, append); });
		}

		public virtual void UploadByteArray(byte[] bytes, string remoteFile)
		{
			UploadByteArray(bytes, remoteFile, false);
		}

		/// <summary>
		/// Uploads a byte array (appended to the remote file if append is set).
		/// </summary>
		public virtual void UploadByteArray(byte[] bytes, string remoteFile, bool append)
		{
			RunUpload(null, remoteFile, delegate { ActiveClient.Put(bytes, remoteFile, append); });
		}

		public void UploadFile(string localPath, string remoteFile)
		{
			UploadFile(localPath, remoteFile, false);
		}

		/// <summary>
		/// Uploads a local file (appended to the remote file if append is set).
		/// </summary>
		[Obsolete("Use UploadFile(string, string, WriteMode)")]
		public virtual void UploadFile(string localPath, string remoteFile, bool append)
		{
			UploadFile(localPath, remoteFile, append ? WriteMode.Append : WriteMode.Overwrite);
		}

		/// <summary>
		/// Uploads a local file (a relative path starts from <see cref="LocalDirectory"/>):
		/// replacing, appending to or resuming the remote file.
		/// </summary>
		public void UploadFile(string localPath, string remoteFile, WriteMode writeMode)
		{
			string path = localDir != null ? RelativePathToAbsolute(localDir, localPath) : localPath;
			RunUpload(path, remoteFile, delegate
			{
				if (writeMode == WriteMode.Resume)
					ActiveClient.Resume();
				ActiveClient.Put(path, remoteFile, writeMode == WriteMode.Append);
			});
		}

		public virtual void DownloadStream(Stream destStream, string remoteFile)
		{
			RunDownload(null, remoteFile, delegate { ActiveClient.Get(destStream, remoteFile); });
		}

		public virtual byte[] DownloadByteArray(string remoteFile)
		{
			byte[] bytes = null;
			RunDownload(null, remoteFile, delegate { bytes = ActiveClient.Get(remoteFile); });
			return bytes;
		}

		public virtual void DownloadFile(string localPath, string remoteFile)
		{
			DownloadFile(localPath, remoteFile, WriteMode.Overwrite);
		}

		/// <summary>
		/// Downloads to a local file (a relative path starts from <see cref="LocalDirectory"/>):
		/// replacing or resuming it (Append resumes too).
		/// </summary>
		public void DownloadFile(string localPath, string remoteFile, WriteMode writeMode)
		{
			string path = localDir != null ? RelativePathToAbsolute(localDir, localPath) : localPath;
			RunDownload(path, remoteFile, delegate
			{
				if (writeMode != WriteMode.Overwrite)
					ActiveClient.Resume();
				ActiveClient.Get(path, remoteFile);
			});
		}

		private delegate void Transfer();

		private delegate void TransferDone(Exception failure);

		private void RunUpload(string localPath, string remoteFile, Transfer transfer)
		{
			RunTransfer(transfer, delegate(Exception failure) { OnUploaded(localPath, remoteFile, failure); });
		}

		private void RunDownload(string localPath, string remoteFile, Transfer transfer)
		{
			RunTransfer(transfer, delegate(Exception failure)
			{
				if (areEventsEnabled && Downloaded != null)
					InvokeEventHandler(Downloaded, this, new FTPFileTransferEventArgs(localPath, remoteFile, 0,
						DateTime.MinValue, false, false, failure));
			});
		}

		/// <summary>
		/// Runs a transfer on the connected client, then reports it (with its failure, if any).
		/// </summary>
		private void RunTransfer(Transfer transfer, TransferDone done)
		{
			Exception failure = null;
			lock (clientLock)
			{
				CheckConnection(true);
				isTransferringData = true;
				try
				{
					transfer();
				}
				catch (Exception ex)
				{
					failure = ex;
					throw;
				}
				finally
				{
					isTransferringData = false;
					done(failure);
				}
			}
		}

		private void OnUploaded(string localPath, string remoteFile, Exception failure)
		{
			if (!areEventsEnabled || Uploaded == null)
				return;
			long size = 0;
			DateTime modified = DateTime.Now;
			if (failure == null && IsConnected)
			{
				try
				{
					size = ActiveClient.Size(remoteFile);
				}
				catch (Exception ex)
				{
					log.Debug("Size of uploaded file not known: " + ex.Message);
				}
			}
			InvokeEventHandler(Uploaded, this, new FTPFileTransferEventArgs(localPath, remoteFile, size, modified,
				false, false, failure));
		}

		#endregion

		#region Files and directories

		/// <summary>
		/// Deletes a remote file; returns true.
		/// </summary>
		public virtual bool DeleteFile(string remoteFile)
		{
			Exception failure = null;
			lock (clientLock)
			{
				CheckConnection(true);
				try
				{
					ActiveClient.Delete(remoteFile);
					return true;
				}
				catch (Exception ex)
				{
					failure = ex;
					throw;
				}
				finally
				{
					if (areEventsEnabled && Deleted != null)
						InvokeEventHandler(Deleted, this, new FTPFileTransferEventArgs(null, remoteFile, 0, DateTime.MinValue,
							false, false, failure));
				}
			}
		}

		/// <summary>
		/// Removes an empty remote directory, unless a DeletingDirectory handler cancels it.
		/// </summary>
		public virtual void DeleteDirectory(string directory)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				if (!OnDeletingDirectory(directory))
					return;
				Exception failure = null;
				try
				{
					ActiveClient.RmDir(directory);
				}
				catch (Exception ex)
				{
					failure = ex;
					throw;
				}
				finally
				{
					OnDeletedDirectory(directory, failure == null, failure);
				}
			}
		}

		/// <summary>
		/// Raises DeletingDirectory; returns false if a handler cancelled the delete.
		/// </summary>
		protected internal bool OnDeletingDirectory(string directory)
		{
			if (!areEventsEnabled || DeletingDirectory == null)
				return true;
			FTPDirectoryEventArgs e = new FTPDirectoryEventArgs(directory, null, DateTime.MinValue, true, false, null);
			InvokeEventHandler(DeletingDirectory, this, e);
			return !e.Cancel;
		}

		/// <summary>
		/// Raises DeletedDirectory.
		/// </summary>
		protected internal void OnDeletedDirectory(string directory, bool deleted, Exception ex)
		{
			if (areEventsEnabled && DeletedDirectory != null)
				InvokeEventHandler(DeletedDirectory, this, new FTPDirectoryEventArgs(directory, null, DateTime.MinValue,
					false, !deleted && ex == null, ex));
		}

		/// <summary>
		/// Creates a remote directory.
		/// </summary>
		public virtual void CreateDirectory(string directory)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				Exception failure = null;
				try
				{
					ActiveClient.MkDir(directory);
				}
				catch (Exception ex)
				{
					failure = ex;
					throw;
				}
				finally
				{
					if (areEventsEnabled && CreatedDirectory != null)
						InvokeEventHandler(CreatedDirectory, this, new FTPDirectoryEventArgs(null, directory, DateTime.Now,
							false, false, failure));
				}
			}
		}

		/// <summary>
		/// The server's working directory (PWD).
		/// </summary>
		public virtual string GetWorkingDirectory()
		{
			lock (clientLock)
			{
				CheckConnection(true);
				remoteDir = ActiveClient.Pwd();
				return remoteDir;
			}
		}

		/// <summary>
		/// Changes the server's working directory; returns true.
		/// </summary>
		public virtual bool ChangeWorkingDirectory(string directory)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				ActiveClient.ChDir(directory);
				remoteDir = ActiveClient.Pwd();
				return true;
			}
		}

		/// <summary>
		/// Changes the server's working directory to its parent; returns true.
		/// </summary>
		public virtual bool ChangeWorkingDirectoryUp()
		{
			lock (clientLock)
			{
				CheckConnection(true);
				ActiveClient.CdUp();
				remoteDir = ActiveClient.Pwd();
				return true;
			}
		}

		/// <summary>
		/// Renames a remote file; returns true.
		/// </summary>
		public virtual bool RenameFile(string from, string to)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				Exception failure = null;
				try
				{
					ActiveClient.Rename(from, to);
					return true;
				}
				catch (Exception ex)
				{
					failure = ex;
					throw;
				}
				finally
				{
					if (areEventsEnabled && RenamedFile != null)
						InvokeEventHandler(RenamedFile, this, new FTPFileRenameEventArgs(from, to, false, false, failure));
				}
			}
		}

		public virtual long GetSize(string remoteFile)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				return ActiveClient.Size(remoteFile);
			}
		}

		public virtual bool Exists(string remoteFile)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				return ActiveClient.Exists(remoteFile);
			}
		}

		/// <summary>
		/// True if the remote directory exists (it can be changed into).
		/// </summary>
		public virtual bool DirectoryExists(string remoteDirectory)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				string current = ActiveClient.Pwd();
				try
				{
					ActiveClient.ChDir(remoteDirectory);
				}
				catch (FTPException)
				{
					return false;
				}
				ActiveClient.ChDir(current);
				return true;
			}
		}

		public virtual DateTime GetLastWriteTime(string remoteFile)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				return ActiveClient.ModTime(remoteFile);
			}
		}

		/// <summary>
		/// Sends SITE with the command and its arguments; returns the reply, also one that
		/// isn't 2xx.
		/// </summary>
		public virtual FTPReply InvokeSiteCommand(string command, params string[] arguments)
		{
			CheckFTPType(true);
			lock (clientLock)
			{
				CheckConnection(true);
				return ftpClient.Site(JoinArguments(command, arguments));
			}
		}

		/// <summary>
		/// Sends a command with its arguments; the reply is checked against validCodes
		/// unless that is null.
		/// </summary>
		public virtual FTPReply InvokeFTPCommand(string command, params string[] validCodes)
		{
			CheckFTPType(true);
			lock (clientLock)
			{
				CheckConnection(true);
				FTPReply reply = ftpClient.Command(command);
				if (validCodes != null && validCodes.Length > 0)
					ftpClient.ValidateReply(reply, validCodes);
				return reply;
			}
		}

		private static string JoinArguments(string command, string[] arguments)
		{
			StringBuilder sb = new StringBuilder(command);
			if (arguments != null)
				foreach (string argument in arguments)
					sb.Append(' ').Append(argument);
			return sb.ToString();
		}

		/// <summary>
		/// The server's features (FEAT).
		/// </summary>
		public virtual string[] GetFeatures()
		{
			CheckFTPType(true);
			lock (clientLock)
			{
				CheckConnection(true);
				features = ftpClient.Features();
				return features;
			}
		}

		public virtual string GetSystemType()
		{
			CheckFTPType(true);
			lock (clientLock)
			{
				CheckConnection(true);
				return ftpClient.GetSystemType();
			}
		}

		public virtual string GetCommandHelp(string command)
		{
			CheckFTPType(true);
			lock (clientLock)
			{
				CheckConnection(true);
				return ftpClient.Help(command);
			}
		}

		public virtual FTPFile[] GetFileInfos()
		{
			return GetFileInfos("");
		}

		/// <summary>
		/// The entries of a remote directory.
		/// </summary>
		public virtual FTPFile[] GetFileInfos(string directory)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				OnDirectoryListing(directory);
				FTPFile[] files = null;
				Exception failure = null;
				try
				{
					files = ActiveClient.DirDetails(directory);
					return files;
				}
				catch (Exception ex)
				{
					failure = ex;
					throw;
				}
				finally
				{
					OnDirectoryListed(directory, files, failure);
				}
			}
		}

		public virtual string[] GetFiles()
		{
			return GetFiles("");
		}

		/// <summary>
		/// The names in a remote directory.
		/// </summary>
		public virtual string[] GetFiles(string directory)
		{
			return GetFiles(directory, false);
		}

		/// <summary>
		/// The names in a remote directory, or the lines of its full listing.
		/// </summary>
		public virtual string[] GetFiles(string directory, bool full)
		{
			lock (clientLock)
			{
				CheckConnection(true);
				return ActiveClient.Dir(directory, full);
			}
		}

		/// <summary>
		/// Called before a directory is listed.
		/// </summary>
		protected internal void OnDirectoryListing(string directory)
		{
			log.Debug("Listing " + directory);
		}

		/// <summary>
		/// Raises DirectoryListed with the absolute path of the directory.
		/// </summary>
		protected internal void OnDirectoryListed(string directory, FTPFile[] files, Exception ex)
		{
			if (areEventsEnabled && DirectoryListed != null)
			{
				string path = remoteDir != null ? PathUtil.GetAbsolutePath(remoteDir, directory) : directory;
				InvokeEventHandler(DirectoryListed, this, new FTPDirectoryListEventArgs(path, files, ex));
			}
		}

		/// <summary>
		/// The connection as a URL, e.g. "ftp://user:password@host:2121/dir".
		/// </summary>
		public virtual string GetURL()
		{
			return GetURL(true, true, true);
		}

		public virtual string GetURL(bool includeDirectory, bool includeUserName, bool includePassword)
		{
			if (includePassword && !includeUserName)
				throw new ArgumentException("Cannot include password in URL without also including the user-name");
			StringBuilder sb = new StringBuilder("ftp://");
			if (includeUserName)
			{
				sb.Append(UserName);
				if (includePassword)
					sb.Append(":").Append(Password);
				sb.Append("@");
			}
			sb.Append(ServerAddress);
			if (ServerPort != FTPClient.DEFAULT_PORT)
				sb.Append(":").Append(ServerPort);
			if (includeDirectory && ServerDirectory != null)
			{
				if (!ServerDirectory.StartsWith("/"))
					sb.Append("/");
				sb.Append(ServerDirectory);
			}
			return sb.ToString();
		}

		/// <summary>
		/// The path as an absolute local path: a relative one starts from the directory.
		/// </summary>
		protected internal static string RelativePathToAbsolute(string absolutePath, string relativePath)
		{
			if (Path.IsPathRooted(relativePath))
				return relativePath;
			return Path.Combine(absolutePath, relativePath);
		}

		#endregion

		#region Events raising

		/// <summary>
		/// Passes the client's commands on to CommandSent.
		/// </summary>
		protected internal void ftpClient_CommandSent(object sender, FTPMessageEventArgs e)
		{
			if (areEventsEnabled && CommandSent != null)
				InvokeEventHandler(false, CommandSent, this, e);
		}

		/// <summary>
		/// Passes the client's replies on to ReplyReceived.
		/// </summary>
		protected internal virtual void ftpClient_ReplyReceived(object sender, FTPMessageEventArgs e)
		{
			if (areEventsEnabled && ReplyReceived != null)
				InvokeEventHandler(false, ReplyReceived, this, e);
		}

		/// <summary>
		/// Passes the client's progress on to BytesTransferred.
		/// </summary>
		protected internal void ftpClient_BytesTransferred(object sender, BytesTransferredEventArgs e)
		{
			if (areEventsEnabled && BytesTransferred != null)
				InvokeEventHandler(BytesTransferred, this, e);
		}

		/// <summary>
		/// Raises PropertyChanged.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (areEventsEnabled && PropertyChanged != null)
				InvokeEventHandler(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>Occurs when a property changes</summary>
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void InvokeEventHandler(Delegate eventHandler, object sender, EventArgs e)
		{
			InvokeEventHandler(true, eventHandler, sender, e);
		}

		protected virtual void InvokeEventHandler(bool preferGuiThread, Delegate eventHandler, object sender, EventArgs e)
		{
			InvokeEventHandler(preferGuiThread, false, eventHandler, sender, e);
		}

		/// <summary>
		/// Calls the handlers with the connection's instance number set on FTP event arguments.
		/// </summary>
		protected virtual void InvokeEventHandler(bool preferGuiThread, bool permitAsync, Delegate eventHandler, object sender, EventArgs e)
		{
			if (e is FTPEventArgs)
			{
				FTPEventArgs ftpEvent = (FTPEventArgs)e;
				if (ftpEvent.ConnectionInstanceNumber < 0)
					ftpEvent.ConnectionInstanceNumber = instanceNumber;
			}
			InvokeDelegate(preferGuiThread, permitAsync, eventHandler, new object[] { sender, e });
		}

		/// <summary>
		/// Calls the delegate's handlers one by one on this thread (there is no GUI thread to
		/// marshal to); a handler that throws is logged and the others still run.
		/// </summary>
		protected internal void InvokeDelegate(bool preferGuiThread, bool permitAsync, Delegate del, object[] args)
		{
			if (del == null)
				return;
			foreach (Delegate handler in del.GetInvocationList())
			{
				try
				{
					handler.DynamicInvoke(args);
				}
				catch (TargetInvocationException ex)
				{
					log.Error("Event handler threw an exception", ex.InnerException != null ? ex.InnerException : ex);
				}
			}
		}

		#endregion
	}
}
