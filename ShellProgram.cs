/*
 * Runs a command-line FTP shell on top of the library's ScriptEngine. Main first sets up a file
 * log and records the arguments. It then parses an optional [user@]host[:port] first argument and
 * the dash options, and handles the version, license, error and help actions, any of which may end
 * the process. Next it copies the credentials into the engine and runs an optional configuration
 * script. Finally it either runs a script file and exits, or connects and hands the engine to
 * RunCommandLoop, which reads commands until input ends or a command asks the shell to exit.
 */
using System;
using System.IO;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Util;
using EnterpriseDT.Util.License;
using EnterpriseDT.Util.Debug;

namespace FtpShell
{
	/// <summary>
	/// An example FTP shell that uses the ScriptEngine
	/// </summary>
	internal class ShellProgram
	{

		/// <summary>
		/// Shared by Main and DebugArgs; its output goes to the file appender that InitTransferLog
		/// installs, so that call must come first.
		/// </summary>
		private static Logger log = Logger.GetLogger("FTPShell");

		/// <summary>
		/// Exit code 0 follows version, help, license writes and a script that did not force exit.
		/// Exit code 1 follows setup failures, option errors, an expired license, a failed
		/// configuration script when a script file is given, a failed script, or an open that
		/// forces shell exit.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{

			InitTransferLog();

			DebugArgs(args);

			ScriptEngine cmdengine = null;
			// Construction can fail; Exit(1) in the catch means cmdengine is never used while
			// still null below.
			try
			{
				cmdengine = new ScriptEngine();
				cmdengine.Debug = false;
				cmdengine.EchoCommand = false;
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine("Failed to initialize: " + ex.Message);
				Environment.Exit(1);
			}
	
			string user = null;
			string password = null;
			string host = null;
			string license = null;
			string licenseKey = null;
			bool writeRegistry = false;
			bool writeConfig = false;
			int port = 0;
			string scriptFile = null;
			string configFile = null;
			bool debug = false;
			bool noConnect = false;
			bool help = false;
			string errors = "";
			bool printError = false;
			bool version = false;
			// Index of the first argument GetOpt scans; it becomes 1 when args[0] is a host spec
			// rather than an option.
			int optind = 0;
			
			if (args.Length > 0)
			{
				// first arg could be host name
				if (!args[ 0 ].Trim().StartsWith("-"))
				{
					host = args[ 0 ].Trim();
					optind = 1;

					// Example: for "u@h:2121" the '@' search gives p=1, so user is "u" and host is
					// "h:2121"; the ':' search then gives p=1, so host is "h" and port is 2121.
					// Both searches require p > 0, so a leading '@' or ':' stays part of the host.
					int p;

					// Look for [user@]host[:port] combo
					if ((p = host.IndexOf('@')) > 0)
					{
						user = host.Substring(0, p);
						host = host.Substring(++p);
					}

					if ((p = host.IndexOf(':')) > 0)
					{
						string location = host;
						host = location.Substring(0, p);
						try
						{
							port = int.Parse(location.Substring(++p));
						}
						catch (FormatException)
						{
							// A non-numeric port leaves port at 0, so no port reaches the engine;
							// the message is printed later, after version and license handling.
							errors = "Could not determine port number: '" 
								+ args[ 0 ] + "'. ";
							printError = true;
						}
					}
					
				}

				// A letter followed by ':' takes an argument, read from OptArg. '?' and any letter
				// without its own case below set printError.
				GetOpt go = new GetOpt("FTPShell", args, optind, 
					"c:df:nhp:o:y:e:l:k:riv");
				int opt;

				while((opt = go.Getopt()) != -1)
				{
					switch(opt)
					{
						case 'c':
							configFile = go.OptArg;
							break;
						case 'd':
							debug = true;
							break;
						case 'f':
							scriptFile = go.OptArg;
							break;
						case 'n':
							noConnect = true;
							break;
						case 'h':
							help = true;
							break;
						case 'p':
							password = go.OptArg;
							break;
						case 'i':
							writeConfig = true;
							break;
						case 'r':
							writeRegistry = true;
							break;
						case 'l':
							license = go.OptArg;
							break;
						case 'k':
							licenseKey = go.OptArg;
							break;
						case 'v':
							version = true;
							break;
						case '?':
						default:
							printError = true;
							break;
					}
				}

				// GetOpt's messages are appended after any port error, so both print together.
				errors += go.ErrorMessages;
			}

			if (debug)
			{
				cmdengine.Debug = true;
			}
					
			// Checked before license, error and help handling, so -v wins even over bad options.
			if (version)
			{
				Console.Out.WriteLine(VersionCommand.VersionMessage(new ExFTPConnection()));
				Environment.Exit(0);
			}
			
			LicenseProperties licenseProps = null;
			// A license is built only when both -l and -k are given; an expired one ends the
			// process before anything else uses it.
			if (license != null && licenseKey != null)
			{
				licenseProps = new LicenseProperties(license, licenseKey);
				if (licenseProps.ExpiryDate.CompareTo(DateTime.Now) < 0)
				{
					Console.Out.WriteLine("Supplied license is expired");
					Environment.Exit(1);
				}
			}
			
			// -r takes precedence when both -r and -i are given, and either path exits without
			// connecting.
			if (writeRegistry || writeConfig)
			{
				if (licenseProps == null)
				{
					Console.Out.WriteLine("License owner and key must be supplied to write them to file or registry");
					Environment.Exit(1);
				}
			
				if (writeRegistry)
				{
					// The key is chosen from the license's product id: one key for the PRO id, the
					// other for every other id.
					string path = (licenseProps.ProductId == NorremexProduct.NorremexFTPnetPRO)?
						"Software\\Enterprise Distributed Technologies\\norremexFTPnet PRO":
						"Software\\Enterprise Distributed Technologies\\norremexFTPnet Express";
			
					LicenseProperties.WriteLicenseDetailsToRegistry(path,
						license, licenseKey);
					Console.Out.WriteLine("License updated in registry");
					Environment.Exit(0);
				}
				else
				{
					string exPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
					string progName = Path.GetFileName(exPath);
					// Only the executable's file name plus ".config", so it resolves against the
					// current working directory. An existing file is first copied to ".bak",
					// overwriting any older backup.
					string configPath = progName + ".config";
					if (File.Exists(configPath))
					{
						File.Copy(configPath, configPath + ".bak", true);
					}
					LicenseProperties.WriteLicenseDetailsToConfig(configPath,
						license, licenseKey);
					Console.Out.WriteLine("License written to configuration file");
					Environment.Exit(0);
				}
			}
			else if (licenseProps != null)
			{
				// The license reaches the engine only here, because the write branches above
				// always exit.
				cmdengine.LicenseProperties = licenseProps;			
			}
			
			if (printError)
			{
				Console.Out.WriteLine(errors);
				Environment.Exit(1);
			}

			if (help)
			{
				PrintUsage();
				System.Environment.Exit(0);
			}

			// assume credentials in cmdline to be correct anyway
			if (user != null)
			{
				// User, host and port go both to engine properties and to shell variables of the
				// same name.
				cmdengine.User = user;
				cmdengine.SetVariable("user", user);
			}

			if (password != null)
			{
				cmdengine.Password = password;
				// The shell variable gets SetCommand.PASSWORD_VALUE instead of the password, which
				// is held only in the engine's Password property.
				cmdengine.SetVariable("password", SetCommand.PASSWORD_VALUE);
			}

			if (host != null)
			{
				cmdengine.RemoteHost = host;
				cmdengine.SetVariable("host", host);
			}

			if (port > 0)
			{
				cmdengine.Port = port;
				// Skipped when the port was absent or unparsable, since port then stays 0.
				cmdengine.SetVariable("port", Convert.ToString(port));
			}

			// execute config file
			if (configFile != null)
			{
				Console.Out.WriteLine("Processing configuration file " + 
					configFile);
				ScriptResult cfgResult 
					= cmdengine.ExecuteScript(configFile, false);
				// A failing configuration script is fatal only when a script file follows;
				// otherwise the message is printed and the interactive shell still starts.
				if (cfgResult.ForceScriptExit)
				{
					string message = "Failed to process configuration file " 
						+ configFile;
					Console.Out.WriteLine(message);
					if (scriptFile != null)
					{
						log.Warn(message);
						cmdengine.Quit();
						Environment.Exit(1);
					}
				}
			}

			// end if shell script has ended
			if (scriptFile != null) 
			{
				// Script mode never reaches the interactive loop. The engine is quit, and the
				// process exits with 0, or with 1 plus the last exception's message when the
				// script forced exit.
				ScriptResult result 
					= cmdengine.ExecuteScript(scriptFile);
				cmdengine.Quit();
				
				int retval = 0;
			
				if (result.ForceScriptExit)
				{
					retval = 1;
					Console.Out.Write("Failed to run script " + 
						scriptFile);
					String errorMessage = "";
					if (result.LastException != null)
					{
						errorMessage = " (" 
							+ result.LastException.Message + ")";
					}

					Console.Out.WriteLine(errorMessage);
				}

				Environment.Exit(retval);
			} 
			
			// only connect if all credentials are there and
			// connecting was not suppressed
			if ((!cmdengine.CanConnect() && (user == null || password == null 
				|| host == null)) || noConnect)
				Console.Out.WriteLine("Not connected");
			else if (cmdengine.Ftp != null && cmdengine.Ftp.IsConnected)
				Console.Out.WriteLine("Opened connection to "
					+ cmdengine.RemoteHost);
			else 
			{
				// Reached only when connecting is allowed and no connection is open yet. The first
				// test prints "Not connected" for -n, or when the engine cannot connect and the
				// command line lacked user, password or host. A connection opened by the
				// configuration script is only reported.
				CommandResult cmdResult = cmdengine.RunCommand("open");
				if (cmdResult != null)
				{
					// Output is shown the same way RunCommandLoop shows a command's result;
					// ForceShellExit here ends the process with 1 instead of starting the shell.
					if (cmdengine.Debug)
					{
						string serverLog = cmdResult.ServerMessageLog;
						if (serverLog != null && serverLog.Length > 0)
						{
							Console.Out.WriteLine(serverLog); 
						}
					}

					string result = cmdResult.ShellOutput;
					if (result != null)
					{
						Console.Out.WriteLine(result); 
					}

					if (cmdResult.ForceShellExit)
					{
						Environment.Exit(1);
					}
				}
			}

			// start the shell
			try 
			{
				// Quit in the finally block runs whether the loop ends on end of input, an exit
				// command, or a read failure.
				RunCommandLoop(cmdengine, Console.In, Console.Out);
			}
			catch (IOException ex)
			{
				Console.Out.WriteLine("Failed to read command: " + 
					ex.Message);
			}
			finally
			{
				cmdengine.Quit();
			}
		}

		/// <summary>
		/// Allow the shell to run in unit tests that emulate standard input/output
		/// </summary>
		/// <param name="engine">
		/// The <see cref="ScriptEngine"/> to execute shell commands
		/// </param>
		/// <param name="shellIn">
		/// Reader from which to read command
		/// </param>
		/// <param name="shellOut">
		/// Writer to which command responses are written
		/// </param>
		public static void RunCommandLoop(ScriptEngine engine, TextReader shellIn, TextWriter shellOut)
		{

			// The loop ends when ReadLine returns null at end of input or when a command sets
			// ForceShellExit. Blank or whitespace-only lines are skipped without running anything.
			while (true)
			{
				shellOut.Write(GetPrompt(engine));
				string commandLine = shellIn.ReadLine();
				if (commandLine == null)
					break;
				commandLine = commandLine.Trim();
				if (commandLine.Length == 0)
					continue;
				CommandResult result = engine.RunCommand(commandLine.Trim());
				if (result != null)
				{
					// The server log appears only in debug mode; echoing the command also needs
					// EchoCommand, which Main sets to false.
					if (engine.Debug)
					{
						if (engine.EchoCommand)
						{
							shellOut.WriteLine(commandLine);
						}

						string log = result.ServerMessageLog;
						if (log != null && log.Length > 0)
						{
							shellOut.WriteLine(log); 
						}
					}

					string res = result.ShellOutput;
					if (res != null)
					{
						shellOut.WriteLine(res); 
					}
					if (result.ForceShellExit)
					{
						break;
					}
				} // else no action
			}

		}

		private static void InitTransferLog()
		{
			// The log directory sits under the user's local application data folder and is created
			// when missing.
			string appFolder = System.Environment.GetFolderPath(
				System.Environment.SpecialFolder.LocalApplicationData);
			string logDir = Path.Combine(appFolder, "Enterprise Distributed Technologies" );
			logDir = Path.Combine(logDir, "norremexFTPnet PRO");
			logDir = Path.Combine(logDir, "log");
			if (!Directory.Exists(logDir))
			{
				Directory.CreateDirectory(logDir);
			}
			try
			{
				// Clearing the appenders first leaves the new file appender as the only output,
				// and the DEBUG level lets every message reach it.
				Logger.ClearAppenders();
				Logger.AddAppender(new FileAppender(Path.Combine(logDir, @"edtftp.log")));
				Logger.CurrentLevel = EnterpriseDT.Util.Debug.Level.DEBUG;
			}
			catch (IOException ex)
			{
				Console.Out.WriteLine("Failed to initialize: " + ex.Message);
				Environment.Exit(1);
			}
		}
		
		private static void DebugArgs(string[] args)
		{
			if (args.Length == 0)
			{
				log.Debug("No args supplied");
				return;
			}

			// Debug only
			for (int i = 0; i < args.Length; i++)
			{
				string value = args[ i ];
				// A value that follows "-p" or "-k" is replaced with asterisks, and an attached
				// form keeps only its flag, e.g. "-psecret" logs as "-p********". A bare "-p" is
				// logged unchanged because its value is the next argument.
				if (i > 0 && (args[ i - 1 ] == "-p" || args[ i - 1 ] == "-k"))
					value = "********";
				else if (value != null && value.Length > 2 && (value.StartsWith("-p") || value.StartsWith("-k")))
					value = value.Substring(0, 2) + "********";
				log.Debug("args[" + i + "]=" + value);
			}
		}

		private static string GetPrompt(ScriptEngine engine)
		{
			// Called before every command, so the prompt follows the engine's current protocol:
			// "sftp> " for SFTP, "ftps> " for either FTPS mode, "ftp> " otherwise.
			if (engine.Protocol == FileTransferProtocol.SFTP)
			{
				return "sftp> ";
			}
			else if (engine.Protocol == FileTransferProtocol.FTPSExplicit 
				|| engine.Protocol == FileTransferProtocol.FTPSImplicit)
			{
				return "ftps> ";
			}
			return "ftp> ";
		}

		private static void PrintUsage()
		{
           
			// The usage line and the lines below describe the same options that the switch in Main
			// handles.
			String commandArgsLine
				= "[user@]host[:port] [-c configfile] [-f scriptfile] [-d] [-n] [-h] [-p password] [-l licenseowner] [-k licensekey] [-r|-i]] [-v]";
		
			System.Console.Out.WriteLine(commandArgsLine);
			System.Console.Out.WriteLine("-c configfile   :  configuration script to run before connecting ");
			System.Console.Out.WriteLine("-f scriptfile   :  script to execute. Will terminate when script complete (no shell) ");
			System.Console.Out.WriteLine("-d              :  run with debug switched on ");
			System.Console.Out.WriteLine("-n              :  do not connect to the server (default is to connect ");
			System.Console.Out.WriteLine("                   if credentials and host supplied)");
			System.Console.Out.WriteLine("-h              :  display this help");
			System.Console.Out.WriteLine("-p password     :  set the user password");
			System.Console.Out.WriteLine("-l licenseowner :  specify the license owner.");
			System.Console.Out.WriteLine("-k licensekey   :  specify the license key");
			System.Console.Out.WriteLine("-r              :  update the registry with the supplied license owner and key");
			System.Console.Out.WriteLine("-i              :  write a configuration file with the supplied license owner and key");
			System.Console.Out.WriteLine("-v              :  print version details");
		}

	}
}
