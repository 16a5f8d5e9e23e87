using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using FtpClientSupport;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A plain FTP client (RFC 959): connects and logs in, moves around and changes the
	/// server's directories, transfers files in ASCII or binary, in active or passive
	/// mode, and lists directories.
	/// </summary>
	/// <example><code>
	/// FTPClient ftp = new FTPClient();
	/// ftp.RemoteHost = "myhost";
	/// ftp.Connect();
	/// ftp.Login("me", "secret");
	/// ftp.TransferType = FTPTransferType.BINARY;
	/// ftp.Get("local.zip", "remote.zip");
	/// ftp.Quit();
	/// </code></example>
	public class FTPClient : IFileTransferClient
	{
		private Logger log = Logger.GetLogger("FTPClient");

		/// <summary>
		/// The standard FTP control port.
		/// </summary>
		public const int DEFAULT_PORT = 21;

		/// <summary>
		/// The control connection (null while not connected).
		/// </summary>
		protected internal ControlSocketBase c;

		/// <summary>
		/// The data connection of the transfer or listing in progress.
		/// </summary>
		protected internal FTPDataSocket dataConnection;

		/// <summary>
		/// The last reply received.
		/// </summary>
		protected internal FTPReply lastReply;

		/// <summary>
		/// Limits the transfer rate (null: no limit).
		/// </summary>
		protected internal BandwidthThrottler throttler;

		protected internal ILogTag logTag;

		private string remoteHost;
		private int remotePort = DEFAULT_PORT;
		private int timeout = 120000;
		private Encoding controlEncoding;
		private Encoding dataEncoding;
		private FTPTransferType transferType = FTPTransferType.ASCII;
		private FTPConnectMode connectMode = FTPConnectMode.ACTIVE;
		private int transferBufferSize = 32768 - 68;
		private long transferNotifyInterval = 4096;
		private bool transferNotifyListings = false;
		private bool closeStreamsAfterTransfer = true;
		private bool deleteOnFailure = true;
		private bool showHiddenFiles = false;
		private int tcpBufferSize = -1;
		private int serverWakeupInterval = 0;
		private bool strictReturnCodes = false;
		private bool autoPassiveIPSubstitution = true;
		private IPAddress activeIPAddress;
		private PortRange activePortRange = new PortRange();
		private FTPFileFactory fileFactory;
		private CultureInfo parsingCulture = CultureInfo.InvariantCulture;
		private string[] welcomeMessage;

		/// <summary>
		/// Set by <see cref="CancelTransfer"/>; the transfer in progress stops at its next buffer.
		/// </summary>
		private volatile bool cancelTransfer = false;

		/// <summary>
		/// Whether the next transfer resumes, and from which offset (0: the destination's size).
		/// </summary>
		private bool resume = false;
		private long resumeMarker = 0;

		/// <summary>Raised with each command sent (passwords masked)</summary>
		public event FTPMessageHandler CommandSent;

		/// <summary>Raised with each reply received</summary>
		public event FTPMessageHandler ReplyReceived;

		/// <summary>Raised every <see cref="TransferNotifyInterval"/> bytes and at the end of a transfer</summary>
		public virtual event BytesTransferredHandler BytesTransferred;

		/// <summary>Raised when a transfer starts</summary>
		public virtual event TransferHandler TransferStartedEx;

		/// <summary>Raised when a transfer ends</summary>
		public virtual event TransferHandler TransferCompleteEx;

		public FTPClient()
		{
		}

		#region Settings

		/// <summary>
		/// The server's address; can't be changed while connected.
		/// </summary>
		public virtual string RemoteHost
		{
			get { return remoteHost; }
			set
			{
				ControlConnectionAssert(false);
				remoteHost = value;
			}
		}

		/// <summary>
		/// The server's control port (21 unless set).
		/// </summary>
		public int RemotePort
		{
			get { return remotePort; }
			set
			{
				ControlConnectionAssert(false);
				remotePort = value;
			}
		}

		/// <summary>
		/// The same as <see cref="RemotePort"/>.
		/// </summary>
		public int ControlPort
		{
			get { return RemotePort; }
			set { RemotePort = value; }
		}

		/// <summary>
		/// Timeout in milliseconds of the control and data connections (0 means none).
		/// </summary>
		public int Timeout
		{
			get { return timeout; }
			set
			{
				timeout = value;
				if (c != null)
					c.Timeout = value;
			}
		}

		/// <summary>
		/// The encoding of commands and replies (null: ASCII); can't be changed while connected.
		/// </summary>
		public Encoding ControlEncoding
		{
			get { return controlEncoding; }
			set
			{
				ControlConnectionAssert(false);
				controlEncoding = value;
			}
		}

		/// <summary>
		/// The encoding of listings (null: that of the control connection).
		/// </summary>
		public Encoding DataEncoding
		{
			get { return dataEncoding; }
			set { dataEncoding = value; }
		}

		/// <summary>
		/// ASCII or binary transfers; sends TYPE when connected.
		/// </summary>
		public FTPTransferType TransferType
		{
			get { return transferType; }
			set
			{
				if (c != null)
				{
					string type = value == FTPTransferType.ASCII ? "A" : "I";
					lastReply = c.ValidateReply(c.SendCommand("TYPE " + type), "200", "250");
				}
				transferType = value;
			}
		}

		/// <summary>
		/// Active (PORT) or passive (PASV) data connections.
		/// </summary>
		public FTPConnectMode ConnectMode
		{
			get { return connectMode; }
			set { connectMode = value; }
		}

		/// <summary>
		/// The size of the buffers data is transferred through.
		/// </summary>
		public int TransferBufferSize
		{
			get { return transferBufferSize; }
			set
			{
				if (value <= 0)
					throw new ArgumentException("TransferBufferSize must be greater than 0");
				transferBufferSize = value;
			}
		}

		/// <summary>
		/// Bytes between BytesTransferred events.
		/// </summary>
		public long TransferNotifyInterval
		{
			get { return transferNotifyInterval; }
			set { transferNotifyInterval = value; }
		}

		/// <summary>
		/// Whether listings raise BytesTransferred.
		/// </summary>
		public bool TransferNotifyListings
		{
			get { return transferNotifyListings; }
			set { transferNotifyListings = value; }
		}

		/// <summary>
		/// Whether Get and Put close the stream they were given.
		/// </summary>
		public bool CloseStreamsAfterTransfer
		{
			get { return closeStreamsAfterTransfer; }
			set { closeStreamsAfterTransfer = value; }
		}

		/// <summary>
		/// Whether a failed download deletes the local file.
		/// </summary>
		public bool DeleteOnFailure
		{
			get { return deleteOnFailure; }
			set { deleteOnFailure = value; }
		}

		/// <summary>
		/// Whether listings ask for hidden files (LIST -a).
		/// </summary>
		public bool ShowHiddenFiles
		{
			get { return showHiddenFiles; }
			set { showHiddenFiles = value; }
		}

		/// <summary>
		/// Send and receive buffer size of the data sockets (-1: the system's).
		/// </summary>
		public int TCPBufferSize
		{
			get { return tcpBufferSize; }
			set { tcpBufferSize = value; }
		}

		/// <summary>
		/// Seconds between keep-alive commands the connection sends while idle (0: none);
		/// held here for the connection.
		/// </summary>
		public int ServerWakeupInterval
		{
			get { return serverWakeupInterval; }
			set { serverWakeupInterval = value; }
		}

		/// <summary>
		/// If false, a reply is accepted when its first digit matches an expected code.
		/// </summary>
		public bool StrictReturnCodes
		{
			get { return strictReturnCodes; }
			set
			{
				strictReturnCodes = value;
				if (c != null)
					c.StrictReturnCodes = value;
			}
		}

		/// <summary>
		/// If set, passive connections go to the control connection's address instead of
		/// the one in the PASV reply.
		/// </summary>
		public bool AutoPassiveIPSubstitution
		{
			get { return autoPassiveIPSubstitution; }
			set
			{
				autoPassiveIPSubstitution = value;
				if (c != null)
					c.AutoPassiveIPSubstitution = value;
			}
		}

		/// <summary>
		/// The address sent in PORT commands (null: the local address of the control connection).
		/// </summary>
		public IPAddress ActiveIPAddress
		{
			get { return activeIPAddress; }
			set
			{
				activeIPAddress = value;
				if (c != null)
					c.ActiveIPAddress = value;
			}
		}

		/// <summary>
		/// The local ports active-mode data connections listen on.
		/// </summary>
		public PortRange ActivePortRange
		{
			get { return activePortRange; }
			set
			{
				activePortRange = value;
				if (c != null)
					c.ActivePortRange = value;
			}
		}

		/// <summary>
		/// Limits the transfer rate (null: no limit).
		/// </summary>
		public BandwidthThrottler BandwidthThrottler
		{
			get { return throttler; }
			set { throttler = value; }
		}

		/// <summary>
		/// Parses LIST replies; made from the server's SYST reply on first use if not set.
		/// </summary>
		public FTPFileFactory FTPFileFactory
		{
			get { return fileFactory; }
			set { fileFactory = value; }
		}

		/// <summary>
		/// The culture dates in listings are read in.
		/// </summary>
		public CultureInfo ParsingCulture
		{
			get { return parsingCulture; }
			set
			{
				parsingCulture = value;
				if (fileFactory != null)
					fileFactory.ParsingCulture = value;
			}
		}

		/// <summary>
		/// Whether the times in listings include seconds.
		/// </summary>
		public bool TimeIncludesSeconds
		{
			get { return fileFactory != null && fileFactory.TimeIncludesSeconds; }
		}

		/// <summary>
		/// Log tag of this client's log lines.
		/// </summary>
		public ILogTag LogTag
		{
			get { return logTag; }
			set { logTag = value; }
		}

		/// <summary>
		/// True while connected.
		/// </summary>
		public bool IsConnected
		{
			get { return c != null; }
		}

		/// <summary>
		/// The lines of the server's greeting.
		/// </summary>
		public string[] WelcomeMessage
		{
			get { return welcomeMessage; }
		}

		/// <summary>
		/// The last reply received.
		/// </summary>
		public FTPReply LastValidReply
		{
			get { return lastReply; }
		}

		/// <summary>
		/// True if the next transfer resumes.
		/// </summary>
		public bool IsResuming
		{
			get { return resume; }
		}

		#endregion

		#region Connection

		/// <summary>
		/// Throws unless the client is connected (or, if shouldBeConnected is false, unless
		/// it is not).
		/// </summary>
		protected internal void ControlConnectionAssert(bool shouldBeConnected)
		{
			if (shouldBeConnected && c == null)
				throw new FTPException("The FTP client has not yet connected to the server. "
					+ "The requested action cannot be performed until after a connection has been established.");
			if (!shouldBeConnected && c != null)
				throw new FTPException("The FTP client has already been connected to the server. "
					+ "The requested action must be performed before a connection is established.");
		}

		/// <summary>
		/// Connects to <see cref="RemoteHost"/> and reads the greeting.
		/// </summary>
		public virtual void Connect()
		{
			ControlConnectionAssert(false);
			if (remoteHost == null)
				throw new FTPException("RemoteHost not set.");
			log.Debug("Connecting to " + remoteHost + ":" + remotePort);
			c = new ControlSocketBase(null, null, remoteHost, remotePort, timeout, controlEncoding, logTag);
			InternalConnect();
		}

		/// <summary>
		/// The steps after the control socket <see cref="c"/> is connected: passes the
		/// settings to it, forwards its messages, and reads the greeting (220).
		/// </summary>
		protected internal void InternalConnect()
		{
			c.Timeout = timeout;
			c.StrictReturnCodes = strictReturnCodes;
			c.AutoPassiveIPSubstitution = autoPassiveIPSubstitution;
			c.ActiveIPAddress = activeIPAddress;
			c.ActivePortRange = activePortRange;
			c.CommandSent += new FTPMessageHandler(OnCommandSent);
			c.ReplyReceived += new FTPMessageHandler(OnReplyReceived);
			try
			{
				lastReply = c.ValidateReply(c.ReadReply(), "220");
				welcomeMessage = lastReply.ReplyData;
			}
			catch (Exception)
			{
				c.Close();
				c = null;
				throw;
			}
		}

		private void OnCommandSent(object sender, FTPMessageEventArgs e)
		{
			if (CommandSent != null)
				CommandSent(this, e);
		}

		private void OnReplyReceived(object sender, FTPMessageEventArgs e)
		{
			if (ReplyReceived != null)
				ReplyReceived(this, e);
		}

		/// <summary>
		/// Logs in with USER and PASS.
		/// </summary>
		public void Login(string user, string password)
		{
			FTPReply reply = User(user);
			if (reply.ReplyCode == "331")
				Password(password);
		}

		/// <summary>
		/// Sends USER; returns the reply (230: logged in; 331: password needed).
		/// </summary>
		public FTPReply User(string user)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("USER " + user), "230", "331");
			return lastReply;
		}

		/// <summary>
		/// Sends PASS; returns the reply (230 or 202: logged in; 332: account needed).
		/// </summary>
		public FTPReply Password(string password)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("PASS " + password), "230", "202", "332");
			return lastReply;
		}

		/// <summary>
		/// Sends ACCT with the account information.
		/// </summary>
		public void Account(string accountInfo)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("ACCT " + accountInfo), "230", "202");
		}

		/// <summary>
		/// Sends QUIT and closes the connection.
		/// </summary>
		public void Quit()
		{
			ControlConnectionAssert(true);
			try
			{
				lastReply = c.ValidateReply(c.SendCommand("QUIT"), "221", "226");
			}
			finally
			{
				CloseConnection();
			}
		}

		/// <summary>
		/// Closes the data and control connections without QUIT.
		/// </summary>
		public void QuitImmediately()
		{
			cancelTransfer = true;
			CloseDataSocket();
			if (c != null)
				CloseConnection();
		}

		private void CloseConnection()
		{
			try
			{
				c.Close();
			}
			catch (Exception ex)
			{
				log.Debug("Closing control socket: " + ex.Message);
			}
			c = null;
		}

		/// <summary>
		/// True if the server answers NOOP.
		/// </summary>
		public bool TestConnection()
		{
			if (c == null)
				return false;
			try
			{
				lastReply = c.ValidateReply(c.SendCommand("NOOP"), "200");
				return true;
			}
			catch (Exception ex)
			{
				log.Debug("NOOP failed: " + ex.Message);
				return false;
			}
		}

		#endregion

		#region Commands

		/// <summary>
		/// Sends a command and returns the reply, whatever its code.
		/// </summary>
		public FTPReply Command(string command)
		{
			ControlConnectionAssert(true);
			lastReply = c.SendCommand(command);
			return lastReply;
		}

		/// <summary>
		/// Returns the reply if its code is one of those expected, else throws an FTPException.
		/// </summary>
		public FTPReply ValidateReply(FTPReply reply, params string[] expectedReplyCodes)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(reply, expectedReplyCodes);
			return lastReply;
		}

		/// <summary>
		/// Sends SITE with the command and returns the reply, whatever its code.
		/// </summary>
		public FTPReply Site(string command)
		{
			return Command("SITE " + command);
		}

		/// <summary>
		/// The server's system type (SYST).
		/// </summary>
		public string GetSystemType()
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("SYST"), "200", "213", "215", "250");
			return lastReply.ReplyText;
		}

		/// <summary>
		/// The features the server lists for FEAT.
		/// </summary>
		public string[] Features()
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("FEAT"), "211");
			string[] lines = lastReply.ReplyData;
			ArrayList features = new ArrayList();
			// the first and last lines are "211-..." and "211 End"
			for (int i = 1; i < lines.Length - 1; i++)
				features.Add(lines[i].Trim());
			return (string[])features.ToArray(typeof(string));
		}

		/// <summary>
		/// The server's help text for the command (or its general help for an empty one).
		/// </summary>
		public string Help(string command)
		{
			ControlConnectionAssert(true);
			string helpCommand = command != null && command.Length > 0 ? "HELP " + command : "HELP";
			lastReply = c.ValidateReply(c.SendCommand(helpCommand), "211", "214");
			return string.Join("\n", lastReply.ReplyData);
		}

		/// <summary>
		/// The "h1,h2,h3,h4,p1,p2" of a PASV reply (null if there is none).
		/// </summary>
		public string ParseAddress(string pasvReply)
		{
			int start = pasvReply.IndexOf('(');
			int end = pasvReply.IndexOf(')', start + 1);
			string address = start >= 0 && end > start ? pasvReply.Substring(start + 1, end - start - 1)
				: ControlSocketBase.PasvNumbers(pasvReply);
			return address.Split(',').Length == 6 ? address : null;
		}

		/// <summary>
		/// Reads the reply that ends a transfer (225, 226 or 250; 426 and 451 too after a cancel).
		/// </summary>
		public void ValidateTransfer()
		{
			ControlConnectionAssert(true);
			FTPReply reply = c.ReadReply();
			if (cancelTransfer)
				lastReply = c.ValidateReply(reply, "225", "226", "250", "426", "451");
			else
				lastReply = c.ValidateReply(reply, "225", "226", "250");
		}

		#endregion

		#region Directories and files

		/// <summary>
		/// The server's working directory (PWD).
		/// </summary>
		public string Pwd()
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("PWD"), "257");
			string text = lastReply.ReplyText;
			int start = text.IndexOf('"');
			int end = text.LastIndexOf('"');
			if (start >= 0 && end > start)
				return text.Substring(start + 1, end - start - 1).Replace("\"\"", "\"");
			return text;
		}

		/// <summary>
		/// Changes the server's working directory (CWD).
		/// </summary>
		public void ChDir(string dir)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("CWD " + dir), "200", "250");
		}

		/// <summary>
		/// Changes the server's working directory to its parent (CDUP).
		/// </summary>
		public void CdUp()
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("CDUP"), "200", "250");
		}

		/// <summary>
		/// Creates a directory (MKD).
		/// </summary>
		public void MkDir(string dir)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("MKD " + dir), "200", "250", "257");
		}

		/// <summary>
		/// Removes a directory (RMD).
		/// </summary>
		public void RmDir(string dir)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("RMD " + dir), "200", "250", "257");
		}

		/// <summary>
		/// Deletes a file (DELE).
		/// </summary>
		public void Delete(string remoteFile)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("DELE " + remoteFile), "200", "250");
		}

		/// <summary>
		/// Renames a file (RNFR, RNTO).
		/// </summary>
		public void Rename(string from, string to)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("RNFR " + from), "350");
			lastReply = c.ValidateReply(c.SendCommand("RNTO " + to), "250");
		}

		/// <summary>
		/// The size of a file (SIZE).
		/// </summary>
		public long Size(string remoteFile)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("SIZE " + remoteFile), "213");
			string text = lastReply.ReplyText.Trim();
			int space = text.IndexOf(' ');
			if (space > 0)
				text = text.Substring(0, space);
			try
			{
				return long.Parse(text, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				throw new MalformedReplyException("Failed to parse reply: " + lastReply.ReplyText);
			}
		}

		/// <summary>
		/// When a file was last written (MDTM; the server's time).
		/// </summary>
		public DateTime ModTime(string remoteFile)
		{
			ControlConnectionAssert(true);
			lastReply = c.ValidateReply(c.SendCommand("MDTM " + remoteFile), "213");
			string text = lastReply.ReplyText.Trim();
			string[] formats = { "yyyyMMddHHmmss", "yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff" };
			try
			{
				return DateTime.ParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
			}
			catch (FormatException)
			{
				throw new MalformedReplyException("Failed to parse reply: " + lastReply.ReplyText);
			}
		}

		/// <summary>
		/// Sets when a file was last written (MFMT).
		/// </summary>
		public void SetModTime(string remoteFile, DateTime modTime)
		{
			ControlConnectionAssert(true);
			string time = modTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
			lastReply = c.ValidateReply(c.SendCommand("MFMT " + time + " " + remoteFile), "213", "253");
		}

		/// <summary>
		/// True if the file exists: asked with SIZE (213: yes, 550: no), else by listing it.
		/// </summary>
		public bool Exists(string remoteFile)
		{
			ControlConnectionAssert(true);
			lastReply = c.SendCommand("SIZE " + remoteFile);
			if (lastReply.ReplyCode == "213")
				return true;
			if (lastReply.ReplyCode == "550")
				return false;
			log.Debug("SIZE not usable (" + lastReply + ") - listing the file instead");
			return Dir(remoteFile).Length > 0;
		}

		#endregion

		#region Listings

		public string[] Dir()
		{
			return Dir(null, false);
		}

		/// <summary>
		/// The names in a directory (NLST).
		/// </summary>
		public string[] Dir(string dirname)
		{
			return Dir(dirname, false);
		}

		/// <summary>
		/// The names in a directory (NLST), or the lines of its full listing (LIST).
		/// </summary>
		public string[] Dir(string dirname, bool full)
		{
			string command = full ? ListCommand() : "NLST";
			if (dirname != null && dirname.Length > 0)
				command += " " + dirname;
			return ReadListing(command);
		}

		public FTPFile[] DirDetails()
		{
			return DirDetails(null);
		}

		/// <summary>
		/// The entries of a directory, parsed from its LIST reply.
		/// </summary>
		public FTPFile[] DirDetails(string dirname)
		{
			return DirDetails(dirname, null);
		}

		/// <summary>
		/// The entries of a directory, parsed from its LIST reply; the callback (if any)
		/// is given them too.
		/// </summary>
		public FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback)
		{
			FtpListingState listing = new FtpListingState();
			listing.FileCallback = dirListCallback;
			listing.FileFactory = GetFileFactory();
			string command = ListCommand();
			if (dirname != null && dirname.Length > 0)
				command += " " + dirname;
			listing.Entries = new ArrayList(ReadListing(command));
			listing.Files = new ArrayList(listing.FileFactory.Parse((string[])listing.Entries.ToArray(typeof(string))));
			foreach (FTPFile file in listing.Files)
			{
				if (dirname != null && dirname.Length > 0)
					file.Path = PathUtil.Combine(dirname, file.Name);
			}
			FTPFile[] files = (FTPFile[])listing.Files.ToArray(typeof(FTPFile));
			if (listing.FileCallback != null)
				listing.FileCallback(this, new FTPDirectoryListEventArgs(dirname, files, null));
			return files;
		}

		private string ListCommand()
		{
			return showHiddenFiles ? "LIST -a" : "LIST";
		}

		/// <summary>
		/// The file factory, made from the server's SYST reply if not set.
		/// </summary>
		private FTPFileFactory GetFileFactory()
		{
			if (fileFactory == null)
			{
				string system;
				try
				{
					system = GetSystemType();
				}
				catch (FTPException ex)
				{
					log.Warn("SYST failed (" + ex.Message + ") - assuming UNIX");
					system = "UNIX";
				}
				fileFactory = new FTPFileFactory(system);
				fileFactory.ParsingCulture = parsingCulture;
			}
			return fileFactory;
		}

		/// <summary>
		/// Sends a listing command and reads the lines sent over the data connection.
		/// A 450 or 550 reply (no files) gives no lines.
		/// </summary>
		private string[] ReadListing(string command)
		{
			ControlConnectionAssert(true);
			cancelTransfer = false;
			OpenDataSocket();
			try
			{
				lastReply = c.SendCommand(command);
				if (lastReply.ReplyCode == "450" || lastReply.ReplyCode == "550")
				{
					log.Debug("No files listed: " + lastReply);
					return new string[0];
				}
				c.ValidateReply(lastReply, "125", "150", "226", "250");
				ArrayList lines = new ArrayList();
				long bytes = 0;
				Encoding encoding = dataEncoding != null ? dataEncoding : c.Encoding;
				using (StreamReader reader = new StreamReader(GetInputStream(), encoding))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						lines.Add(line);
						bytes += line.Length + 2;
						if (transferNotifyListings)
							NotifyBytesTransferred(command, bytes, 0);
					}
				}
				CloseDataSocket();
				if (lastReply.ReplyCode[0] == '1')
					ValidateTransfer();
				return (string[])lines.ToArray(typeof(string));
			}
			finally
			{
				CloseDataSocket();
			}
		}

		#endregion

		#region Transfers

		/// <summary>
		/// The next transfer resumes: a download from the local file's size, an upload from
		/// the remote file's size.
		/// </summary>
		public void Resume()
		{
			resume = true;
			resumeMarker = 0;
		}

		/// <summary>
		/// The next download resumes from the offset.
		/// </summary>
		public void ResumeDownload(long offset)
		{
			resume = true;
			resumeMarker = offset;
		}

		/// <summary>
		/// Cancels a Resume not yet used.
		/// </summary>
		public void CancelResume()
		{
			resume = false;
			resumeMarker = 0;
		}

		/// <summary>
		/// Stops the transfer in progress at its next buffer.
		/// </summary>
		public void CancelTransfer()
		{
			log.Debug("Cancelling transfer");
			cancelTransfer = true;
		}

		/// <summary>
		/// The stream data is written to in an upload.
		/// </summary>
		protected virtual Stream GetOutputStream()
		{
			return dataConnection.GetStream();
		}

		/// <summary>
		/// The stream data is read from in a download or listing.
		/// </summary>
		protected virtual Stream GetInputStream()
		{
			return dataConnection.GetStream();
		}

		/// <summary>
		/// Downloads a file to a stream.
		/// </summary>
		public void Get(Stream destStream, string remoteFile)
		{
			RaiseTransferStarted(new TransferEventArgs(destStream, remoteFile, TransferDirection.DOWNLOAD, transferType));
			try
			{
				long offset = resume ? resumeMarker : 0;
				GetData(destStream, remoteFile, offset);
			}
			finally
			{
				if (closeStreamsAfterTransfer)
					destStream.Close();
			}
			RaiseTransferComplete(new TransferEventArgs(destStream, remoteFile, TransferDirection.DOWNLOAD, transferType));
		}

		/// <summary>
		/// Downloads a file to a local file (appended to when resuming).
		/// </summary>
		public void Get(string localPath, string remoteFile)
		{
			TransferEventArgs started = new TransferEventArgs(localPath, remoteFile, TransferDirection.DOWNLOAD, transferType);
			RaiseTransferStarted(started);
			localPath = started.LocalFilePath;
			long offset = 0;
			if (resume)
				offset = resumeMarker > 0 ? resumeMarker : (File.Exists(localPath) ? new FileInfo(localPath).Length : 0);
			FileStream local = new FileStream(localPath, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
			try
			{
				GetData(local, remoteFile, offset);
				local.Close();
			}
			catch (Exception)
			{
				local.Close();
				if (deleteOnFailure && offset == 0)
				{
					log.Debug("Deleting local file " + localPath + " after failed download");
					File.Delete(localPath);
				}
				throw;
			}
			RaiseTransferComplete(new TransferEventArgs(localPath, remoteFile, TransferDirection.DOWNLOAD, transferType));
		}

		/// <summary>
		/// Downloads a file into a byte array.
		/// </summary>
		public byte[] Get(string remoteFile)
		{
			MemoryStream bytes = new MemoryStream();
			RaiseTransferStarted(new TransferEventArgs(bytes, remoteFile, TransferDirection.DOWNLOAD, transferType));
			GetData(bytes, remoteFile, 0);
			RaiseTransferComplete(new TransferEventArgs(bytes, remoteFile, TransferDirection.DOWNLOAD, transferType));
			return bytes.ToArray();
		}

		/// <summary>
		/// RETR (after REST if resuming) and copies the data to the stream.
		/// </summary>
		private long GetData(Stream destStream, string remoteFile, long offset)
		{
			ControlConnectionAssert(true);
			cancelTransfer = false;
			OpenDataSocket();
			try
			{
				if (offset > 0)
					lastReply = c.ValidateReply(c.SendCommand("REST " + offset), "350");
				lastReply = c.ValidateReply(c.SendCommand("RETR " + remoteFile), "125", "150");
				long count;
				Stream input = GetInputStream();
				try
				{
					count = CopyData(input, destStream, remoteFile, offset, transferType == FTPTransferType.ASCII ? -1 : 0);
				}
				finally
				{
					input.Close();
					CloseDataSocket();
				}
				ValidateTransfer();
				return count;
			}
			finally
			{
				CloseDataSocket();
				CancelResume();
			}
		}

		public void Put(byte[] bytes, string remoteFile)
		{
			Put(bytes, remoteFile, false);
		}

		/// <summary>
		/// Uploads a byte array (appended to the remote file if append is set).
		/// </summary>
		public void Put(byte[] bytes, string remoteFile, bool append)
		{
			MemoryStream source = new MemoryStream(bytes);
			RaiseTransferStarted(new TransferEventArgs(source, remoteFile, TransferDirection.UPLOAD, transferType));
			PutData(source, remoteFile, append);
			RaiseTransferComplete(new TransferEventArgs(source, remoteFile, TransferDirection.UPLOAD, transferType));
		}

		public void Put(string localPath, string remoteFile)
		{
			Put(localPath, remoteFile, false);
		}

		/// <summary>
		/// Uploads a local file (appended to the remote file if append is set).
		/// </summary>
		public void Put(string localPath, string remoteFile, bool append)
		{
			TransferEventArgs started = new TransferEventArgs(localPath, remoteFile, TransferDirection.UPLOAD, transferType);
			RaiseTransferStarted(started);
			localPath = started.LocalFilePath;
			using (FileStream local = new FileStream(localPath, FileMode.Open, FileAccess.Read))
			{
				PutData(local, remoteFile, append);
			}
			RaiseTransferComplete(new TransferEventArgs(localPath, remoteFile, TransferDirection.UPLOAD, transferType));
		}

		public long Put(Stream srcStream, string remoteFile)
		{
			return Put(srcStream, remoteFile, false);
		}

		/// <summary>
		/// Uploads a stream (appended to the remote file if append is set); returns the
		/// bytes sent.
		/// </summary>
		public long Put(Stream srcStream, string remoteFile, bool append)
		{
			RaiseTransferStarted(new TransferEventArgs(srcStream, remoteFile, TransferDirection.UPLOAD, transferType));
			long count;
			try
			{
				count = PutData(srcStream, remoteFile, append);
			}
			finally
			{
				if (closeStreamsAfterTransfer)
					srcStream.Close();
			}
			RaiseTransferComplete(new TransferEventArgs(srcStream, remoteFile, TransferDirection.UPLOAD, transferType));
			return count;
		}

		/// <summary>
		/// STOR (or APPE) and copies the stream to the data connection. A resumed upload
		/// skips as many bytes as the remote file holds and appends the rest.
		/// </summary>
		private long PutData(Stream srcStream, string remoteFile, bool append)
		{
			ControlConnectionAssert(true);
			cancelTransfer = false;
			long offset = 0;
			if (resume)
			{
				offset = Size(remoteFile);
				srcStream.Seek(offset, SeekOrigin.Begin);
				append = true;
			}
			OpenDataSocket();
			try
			{
				lastReply = c.ValidateReply(c.SendCommand((append ? "APPE " : "STOR ") + remoteFile), "125", "150", "151", "350");
				long count;
				Stream output = GetOutputStream();
				try
				{
					count = CopyData(srcStream, output, remoteFile, offset, transferType == FTPTransferType.ASCII ? 1 : 0);
				}
				finally
				{
					output.Close();
					CloseDataSocket();
				}
				ValidateTransfer();
				return count;
			}
			finally
			{
				CloseDataSocket();
				CancelResume();
			}
		}

		/// <summary>
		/// Copies input to output until the end or a cancel, throttling and raising
		/// BytesTransferred. lineEndings: 0 copies bytes unchanged; 1 (ASCII upload) sends
		/// each lone LF as CRLF; -1 (ASCII download) writes each CRLF as the local line end.
		/// </summary>
		private long CopyData(Stream input, Stream output, string remoteFile, long offset, int lineEndings)
		{
			byte[] buffer = new byte[transferBufferSize];
			MemoryStream converted = new MemoryStream();
			bool localEndIsLF = Environment.NewLine == "\n";
			byte previous = 0;
			bool pendingCR = false;
			long total = 0;
			long lastNotified = 0;
			if (throttler != null)
				throttler.Reset();
			int count;
			while (!cancelTransfer && (count = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				if (lineEndings == 0)
				{
					output.Write(buffer, 0, count);
				}
				else
				{
					converted.SetLength(0);
					for (int i = 0; i < count; i++)
					{
						byte b = buffer[i];
						if (lineEndings > 0)
						{
							if (b == '\n' && previous != '\r')
								converted.WriteByte((byte)'\r');
							converted.WriteByte(b);
						}
						else if (localEndIsLF)
						{
							if (pendingCR && b != '\n')
								converted.WriteByte((byte)'\r');
							pendingCR = b == '\r';
							if (!pendingCR)
								converted.WriteByte(b);
						}
						else
						{
							converted.WriteByte(b);
						}
						previous = b;
					}
					output.Write(converted.GetBuffer(), 0, (int)converted.Length);
				}
				total += count;
				if (throttler != null)
					throttler.ThrottleTransfer(total);
				if (total - lastNotified >= transferNotifyInterval)
				{
					NotifyBytesTransferred(remoteFile, total, offset);
					lastNotified = total;
				}
			}
			if (pendingCR)
				output.WriteByte((byte)'\r');
			output.Flush();
			if (cancelTransfer)
				log.Debug("Transfer of " + remoteFile + " cancelled after " + total + " bytes");
			if (total != lastNotified || total == 0)
				NotifyBytesTransferred(remoteFile, total, offset);
			return total;
		}

		/// <summary>
		/// Sets up the data connection of the next transfer or listing.
		/// </summary>
		private void OpenDataSocket()
		{
			dataConnection = c.CreateDataSocket(connectMode);
			if (tcpBufferSize > 0)
			{
				dataConnection.sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, tcpBufferSize);
				dataConnection.sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, tcpBufferSize);
			}
		}

		private void CloseDataSocket()
		{
			FTPDataSocket data = dataConnection;
			dataConnection = null;
			if (data == null)
				return;
			try
			{
				data.Close();
			}
			catch (Exception ex)
			{
				log.Debug("Closing data socket: " + ex.Message);
			}
		}

		private void NotifyBytesTransferred(string remoteFile, long count, long offset)
		{
			if (BytesTransferred != null)
				BytesTransferred(this, new BytesTransferredEventArgs(remoteFile, count, offset));
		}

		private void RaiseTransferStarted(TransferEventArgs e)
		{
			if (TransferStartedEx != null)
				TransferStartedEx(this, e);
		}

		private void RaiseTransferComplete(TransferEventArgs e)
		{
			if (TransferCompleteEx != null)
				TransferCompleteEx(this, e);
		}

		#endregion
	}
}
