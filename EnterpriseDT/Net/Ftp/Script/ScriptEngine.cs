using System;
using System.Collections;
using System.IO;
using System.Xml;
using EnterpriseDT.Net.Ftp.Ssl;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.License;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Runs shell command lines and script files against a <see cref="SecureFTPConnection"/>,
	/// and holds the settings and variables the commands share.
	/// </summary>
	public class ScriptEngine
	{
		private static Logger log = Logger.GetLogger("ScriptEngine");

		private Hashtable commandMap = new Hashtable();
		private Hashtable variablesMap = new Hashtable();
		private CommandCollector messageCollector = new CommandCollector();
		private SetCommand setCommand = new SetCommand();
		private ExFTPConnection ftp;
		private LicenseProperties licenseProperties;
		private bool debug;
		private bool echoCommand;
		private string user;
		private string password;
		private string remoteHost;
		private int port;
		private FileTransferProtocol protocol = FileTransferProtocol.FTP;
		private string localDir = Directory.GetCurrentDirectory();
		private int timeout;
		private FTPConnectMode connectMode = FTPConnectMode.PASV;
		private int activeLowPort;
		private int activeHighPort;
		private bool serverValidation;
		private bool ignoreCommonName;
		private string serverPublicKey;
		private string knownHosts;
		private string clientPrivateKey;
		private string clientPrivateKeyPass;
		private string clientCertificate;
		private string clientPassphrase;
		private string commonName;
		private SSLFTPSSLVersion maxSSLVersion = SSLFTPSSLVersion.DETECT;
		private string logFile;
		private Level logLevel = Logger.CurrentLevel;
		private string recordFile;
		private StreamWriter recordWriter;

		/// <summary>
		/// Registers the commands, creates the connection, and reads the licence that
		/// <c>-i</c> wrote to the configuration file (or <c>-r</c> to the registry, on Windows).
		/// </summary>
		public ScriptEngine()
		{
			Register(new Commands.AsciiCommand(), "ascii", "asc");
			Register(new Commands.BinaryCommand(), "binary", "bin");
			Register(new Commands.AuthCommand(), "auth");
			Register(new CccCommand(), "ccc");
			Register(new CdCommand(), "cd");
			Register(new CdUpCommand(), "cdup");
			Register(new ChmodCommand(), "chmod");
			Register(new CommentCommand(), "comment");
			Register(new DebugCommand(), "debug");
			Register(new DeleteCommand(), "delete", "del");
			Register(new DirCommand(), "dir", "ls");
			Register(new Commands.EchoCommand(), "echo");
			Register(new GetCommand(), "get");
			Register(new HelpCommand(), "help");
			Register(new LicenseCommand(), "license", "licence");
			Register(new LocalDeleteCommand(), "ldelete", "ldel");
			Register(new LocalRenameCommand(), "lrename", "lren");
			Register(new MDeleteCommand(), "mdelete", "mdel");
			Register(new MGetCommand(), "mget");
			Register(new MPutCommand(), "mput");
			Register(new MkDirCommand(), "mkdir");
			Register(new OpenCommand(), "open", "connect");
			Register(new ProtectCommand(), "protect", "prot", "private", "clear");
			Register(new PutCommand(), "put", "append");
			Register(new PwdCommand(), "pwd");
			Register(new QuitCommand(), "quit", "bye", "close", "exit");
			Register(new QuoteCommand(), "quote");
			Register(new RecordCommand(), RecordCommand.RECORD, RecordCommand.STOP);
			Register(new RenameCommand(), "rename", "ren");
			Register(new RmDirCommand(), "rmdir");
			Register(setCommand, "set");
			Register(new SiteCommand(), "site");
			Register(new VersionCommand(), "version", "ver");

			ftp = new SecureFTPConnection();
			timeout = ftp.Timeout / 1000;
			LicenseProperties = ReadLicense();
		}

		private void Register(ScriptCommand command, params string[] keywords)
		{
			foreach (string keyword in keywords)
				commandMap[keyword] = command;
		}

		/// <summary>
		/// The licence in the configuration file <c>-i</c> writes (the program's file name
		/// with ".config", in the working directory), else, on Windows, in the registry.
		/// </summary>
		private static LicenseProperties ReadLicense()
		{
			string owner = null, key = null;
			string configPath = Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location) + ".config";
			if (File.Exists(configPath))
			{
				XmlDocument config = new XmlDocument();
				config.Load(configPath);
				foreach (XmlElement setting in config.SelectNodes("/configuration/appSettings/add"))
				{
					if (setting.GetAttribute("key") == LicenseProperties.OWNER)
						owner = setting.GetAttribute("value");
					else if (setting.GetAttribute("key") == LicenseProperties.LICENSE_KEY)
						key = setting.GetAttribute("value");
				}
			}
			if ((owner == null || key == null) && OperatingSystem.IsWindows())
			{
				using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
					"Software\\Enterprise Distributed Technologies\\norremexFTPnet PRO"))
				{
					if (regKey != null)
					{
						owner = (string) regKey.GetValue(LicenseProperties.REGISTRY_LICENSE_OWNER_NAME);
						key = (string) regKey.GetValue(LicenseProperties.REGISTRY_LICENSE_KEY_NAME);
					}
				}
			}
			return (owner != null && key != null) ? new LicenseProperties(owner, key) : null;
		}

		/// <summary>True if the connection offers FTPS, SFTP and SCP</summary>
		public bool SupportsSSL()
		{
			return ftp is SecureFTPConnection;
		}

		public bool Debug
		{
			get { return debug; }
			set { debug = value; }
		}

		/// <summary>If true (and debugging), the shell echoes each command line</summary>
		public bool EchoCommand
		{
			get { return echoCommand; }
			set { echoCommand = value; }
		}

		/// <summary>The licence, handed to the connection</summary>
		public LicenseProperties LicenseProperties
		{
			get { return licenseProperties; }
			set
			{
				licenseProperties = value;
				if (value != null)
				{
					ftp.LicenseOwner = value.LicenseOwner;
					ftp.LicenseKey = value.LicenseKey;
				}
			}
		}

		public string User
		{
			get { return user; }
			set { user = value; }
		}

		public string Password
		{
			get { return password; }
			set { password = value; }
		}

		public string RemoteHost
		{
			get { return remoteHost; }
			set { remoteHost = value; }
		}

		/// <summary>The server's port; 0 for the protocol's default</summary>
		public int Port
		{
			get { return port; }
			set { port = value; }
		}

		public FileTransferProtocol Protocol
		{
			get { return protocol; }
			set { protocol = value; }
		}

		/// <summary>The connection the commands run against; never null</summary>
		public ExFTPConnection Ftp
		{
			get { return ftp; }
			set { ftp = value; }
		}

		/// <summary>The local directory relative local paths start from</summary>
		public string LocalDir
		{
			get { return localDir; }
			set { localDir = value; }
		}

		/// <summary>Timeout in seconds</summary>
		public int Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}

		public FTPConnectMode ConnectMode
		{
			get { return connectMode; }
			set { connectMode = value; }
		}

		public int ActiveLowPort
		{
			get { return activeLowPort; }
		}

		public int ActiveHighPort
		{
			get { return activeHighPort; }
		}

		/// <summary>Set the range of ports that active mode data connections listen on</summary>
		public void SetActivePortRange(int lowPort, int highPort)
		{
			activeLowPort = lowPort;
			activeHighPort = highPort;
		}

		public bool ServerValidation
		{
			get { return serverValidation; }
			set { serverValidation = value; }
		}

		public bool IgnoreCommonName
		{
			get { return ignoreCommonName; }
			set { ignoreCommonName = value; }
		}

		/// <summary>File holding the SSH server's public key</summary>
		public string ServerPublicKey
		{
			get { return serverPublicKey; }
			set { serverPublicKey = value; }
		}

		/// <summary>An OpenSSH known_hosts file</summary>
		public string KnownHosts
		{
			get { return knownHosts; }
			set { knownHosts = value; }
		}

		/// <summary>File holding the SSH client's private key</summary>
		public string ClientPrivateKey
		{
			get { return clientPrivateKey; }
			set { clientPrivateKey = value; }
		}

		public string ClientPrivateKeyPass
		{
			get { return clientPrivateKeyPass; }
			set { clientPrivateKeyPass = value; }
		}

		/// <summary>PKCS12 file holding the FTPS client certificate</summary>
		public string ClientCertificate
		{
			get { return clientCertificate; }
			set { clientCertificate = value; }
		}

		public string ClientPassphrase
		{
			get { return clientPassphrase; }
			set { clientPassphrase = value; }
		}

		/// <summary>The name the FTPS server's certificate must carry</summary>
		public string CommonName
		{
			get { return commonName; }
			set { commonName = value; }
		}

		public SSLFTPSSLVersion MaxSSLVersion
		{
			get { return maxSSLVersion; }
			set { maxSSLVersion = value; }
		}

		/// <summary>The file the log is written to</summary>
		public string LogFile
		{
			get { return logFile; }
			set
			{
				Logger.ClearAppenders();
				Logger.AddAppender(new FileAppender(value));
				logFile = value;
			}
		}

		public Level LogLevel
		{
			get { return logLevel; }
			set
			{
				logLevel = value;
				Logger.CurrentLevel = value;
			}
		}

		/// <summary>The file commands are recorded to</summary>
		public string RecordFile
		{
			get { return recordFile; }
			set { recordFile = value; }
		}

		public bool Recording
		{
			get { return recordWriter != null; }
		}

		/// <summary>Keyword (lower case) to <see cref="ScriptCommand"/></summary>
		public Hashtable CommandMap
		{
			get { return commandMap; }
		}

		/// <summary>Name to <see cref="ScriptVariable"/></summary>
		public Hashtable VariablesMap
		{
			get { return variablesMap; }
		}

		internal CommandCollector MessageCollector
		{
			get { return messageCollector; }
		}

		/// <summary>The variable of that name, or null</summary>
		public ScriptVariable GetVariable(string name)
		{
			return (ScriptVariable) variablesMap[name];
		}

		public void SetVariable(string name, string value)
		{
			variablesMap[name] = new ScriptVariable(name, value);
		}

		/// <summary>
		/// Start appending each successful recordable command to the file (if empty, to
		/// <see cref="RecordFile"/>).
		/// </summary>
		public void StartRecording(string file)
		{
			if (file != null && file.Length > 0)
				recordFile = file;
			if (recordFile == null)
				throw new IOException("No record file set");
			StopRecording();
			recordWriter = new StreamWriter(recordFile, true);
		}

		/// <summary>Stop recording; <see cref="RecordFile"/> keeps its value</summary>
		public void StopRecording()
		{
			if (recordWriter != null)
			{
				recordWriter.Close();
				recordWriter = null;
			}
		}

		/// <summary>Append a line to the record file</summary>
		public void WriteToRecordFile(string line)
		{
			recordWriter.WriteLine(line);
			recordWriter.Flush();
		}

		/// <summary>
		/// Run one command line: its first word (any case) picks the command, the rest is
		/// its arguments. A line of the form name=value is a 'set'.
		/// </summary>
		public CommandResult RunCommand(string line)
		{
			line = line.Trim();
			int space = line.IndexOfAny(new char[] { ' ', '\t' });
			string command = (space < 0 ? line : line.Substring(0, space)).ToLower();
			string args = space < 0 ? "" : line.Substring(space + 1).Trim();
			ScriptCommand scriptCommand = (ScriptCommand) commandMap[command];
			if (scriptCommand == null && line.IndexOf('=') > 0)
			{
				scriptCommand = setCommand;
				command = "set";
				args = line;
			}
			if (scriptCommand == null)
			{
				string msg = "Unknown command '" + command + "' (type 'help' for a list of commands)";
				return new CommandResult(true, msg, msg, new ScriptException(msg));
			}
			if (scriptCommand.MustBeConnected && !ftp.IsConnected)
			{
				string msg = "Not connected - use 'open' to connect first";
				return new CommandResult(true, msg, msg, new ScriptException(msg));
			}

			messageCollector.ClearLogs();
			CommandResult result;
			try
			{
				result = scriptCommand.Execute(this, ftp, command, args);
			}
			catch (Exception ex)
			{
				log.Error("Command failed: " + line, ex);
				result = new CommandResult(true, ex.Message, ex.Message, ex);
			}
			log.Debug("{0}: {1}", command, result.Message);
			result.ServerMessageLog = string.Join(Environment.NewLine, messageCollector.Logs);
			if (Recording && scriptCommand.Recordable && !result.ForceScriptExit)
				WriteToRecordFile(line);
			return result;
		}

		/// <summary>Run a script file, printing each command's output</summary>
		public ScriptResult ExecuteScript(string file)
		{
			return ExecuteScript(file, true);
		}

		/// <summary>
		/// Run a script file line by line, skipping blank lines and '#' comments. It stops
		/// at the first command that fails, or at a quit that ends the session.
		/// </summary>
		/// <param name="file">the script</param>
		/// <param name="printOutput">whether each command's output is printed</param>
		public ScriptResult ExecuteScript(string file, bool printOutput)
		{
			string[] lines;
			try
			{
				lines = File.ReadAllLines(file);
			}
			catch (IOException ex)
			{
				return new ScriptResult(true, ex);
			}
			foreach (string scriptLine in lines)
			{
				string line = scriptLine.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				CommandResult result = RunCommand(line);
				if (printOutput)
				{
					if (debug && result.ServerMessageLog.Length > 0)
						Console.Out.WriteLine(result.ServerMessageLog);
					if (result.ShellOutput != null)
						Console.Out.WriteLine(result.ShellOutput);
				}
				if (result.ForceScriptExit)
					return new ScriptResult(true, result.Exception);
				if (result.ForceShellExit)
					break;
			}
			return new ScriptResult(false, null);
		}

		/// <summary>True if the host, the user and a password or client key are set</summary>
		public bool CanConnect()
		{
			return remoteHost != null && user != null && (password != null || clientPrivateKey != null);
		}

		/// <summary>Stop recording and close the connection</summary>
		public void Quit()
		{
			StopRecording();
			if (ftp.IsConnected)
			{
				try
				{
					ftp.Close();
				}
				catch (Exception ex)
				{
					log.Warn("Close failed - forcing it", ex);
					ftp.Close(true);
				}
			}
		}
	}
}
