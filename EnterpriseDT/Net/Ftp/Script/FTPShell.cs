/*
 * Command-line entry point for the interactive FTP shell. Main sets up file logging, parses the
 * host and options, and handles version, license and help requests, which exit early. It then
 * copies the parsed settings into a ScriptEngine, optionally runs a config script and a script
 * file, tries to connect, and hands control to RunShell. RunShell reads lines from a reader, runs
 * each through the engine and prints its output until input ends or a result demands exit. The
 * engine is quit after a script-file run and, through a finally block, whenever the shell loop
 * ends.
 */
using System;
using System.Reflection;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.License;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class FTPShell
	{
	
		/// <summary>
		/// Shared logger, created in the static constructor before Main runs.
		/// </summary>
		private static Logger log;
        static FTPShell()
        {
            log = Logger.GetLogger("FTPShell");
        }

		/// <summary>
		/// The order matters here. Option parsing finishes before the version, license, help and
		/// bad-argument exits, and command-line values are applied to the engine before the config
		/// script runs.
		/// </summary>
		[STAThread]
		public static void  Main(System.String[] args)
		{
			// Logging is set up before the arguments are logged; SetupLogging may itself end the
			// process.
			SetupLogging();
			LogArgs(args);
			ScriptEngine engine = null;
			try
			{
				// If engine creation fails, the process ends with exit code 1 before option
				// parsing.
				engine = new ScriptEngine();
				engine.Debug = false;
				engine.EchoCommand = false;
			}
			catch (System.Exception e)
			{
				System.Console.Out.WriteLine("Failed to initialize: " + e.Message);
				System.Environment.Exit(1);
			}
			
			System.String user = null;
			System.String password = null;
			System.String host = null;
			System.String lo = null;
			System.String lk = null;
			
			bool register = false;
			bool writeconfig = false;
			
			int port = 0;
			System.String scriptargs = null;
			System.String configFilename = null;
			bool debug = false;
			bool dontConnect = false;
			bool needHelp = false;
			System.String parseProblem = "";
			bool badArgs = false;
			bool versionOnly = false;
			
			// In case host[:port] are supplied directly
			int optstart = 0;
			
			if (args.Length != 0)
			{
				// A first argument not starting with '-' is taken as [user@]host[:port], and
				// option parsing starts at index 1. For example, 'admin@server:2121' gives user
				// 'admin', host 'server' and port 2121.
				if (!args[0].Trim().StartsWith("-"))
				{
					// Set host and port from 1st arg
					host = args[0].Trim();
					optstart = 1;
					int atIdx;
					// Because the test is '> 0', a leading '@' or ':' is not treated as a
					// separator, so '@host' keeps the whole string as the host.
					if ((atIdx = host.IndexOf('@')) > 0)
					{
						user = host.Substring(0, atIdx);
						host = host.Substring(atIdx + 1);
					}
					int idx;
					if ((idx = host.IndexOf(':')) > 0)
					{
						System.String hostPart = host;
						host = hostPart.Substring(0, idx);
						try
						{
							port = System.Int32.Parse(hostPart.Substring(idx + 1));
						}
						catch (System.FormatException)
						{
							// A non-numeric port is recorded, but parsing continues; the process
							// exits later, at the badArgs check.
							parseProblem = "Could not determine port number: '" + args[0] + "'. ";
							badArgs = true;
						}
					}
				}
				
				// In the option spec, letters followed by ':' take a value (c, f, p, o, y, e, l,
				// k), and d, n, h, r, i and v are flags. The loop stops when Getopt returns -1.
				EnterpriseDT.Util.GetOpt opts = new EnterpriseDT.Util.GetOpt("FTPShell", args, optstart,
					"c:df:nhp:o:y:e:l:k:riv");
				int optChar;
				while ((optChar = opts.Getopt()) != - 1)
				{
					switch (optChar)
					{
						
						case 'c' :
							configFilename = opts.OptArg;
							break;
						
						case 'd':
							debug = true;
							break;
						
						case 'f':
							scriptargs = opts.OptArg;
							break;
						
						case 'n':
							dontConnect = true;
							break;
						
						case 'h':
							needHelp = true;
							break;
						
						case 'p':
							password = opts.OptArg;
							break;
						
						case 'i':
							writeconfig = true;
							break;
						
						case 'r':
							register = true;
							break;
						
						case 'l':
							lo = opts.OptArg;
							break;
						
						case 'k':
							lk = opts.OptArg;
							break;

                        case 'v':
                            versionOnly = true;
                            break;

						// '?' and any unhandled character mark the arguments bad; the text comes
						// from opts.ErrorMessages, appended after the loop.
						case '?':
						default:
							badArgs = true;
							break;
					}
				}
				
				parseProblem += opts.ErrorMessages;
			}
			
			if (debug)
            {
                engine.Debug = true;
            }

            // Version output exits immediately, before license checks or bad-argument reporting,
            // so '-v' with a bad port still prints the version.
            if (versionOnly)
            {
                System.String version = VersionCommand.VersionMessage(new ExFTPConnection());
                System.Console.Out.WriteLine(version);
                System.Environment.Exit(0);
            }
            EnterpriseDT.Util.License.LicenseProperties license = null;
			// A license is built only when both -l and -k are given; an expired one ends the
			// process with code 1.
			if (lo != null && lk != null)
			{
				license = new EnterpriseDT.Util.License.LicenseProperties(lo, lk);
				if (license.ExpiryDate.CompareTo(System.DateTime.Now) < 0)
				{
					System.Console.Out.WriteLine("Supplied license is expired");
					System.Environment.Exit(1);
				}
			}
			
			// Write / register license & exit
			if (register || writeconfig)
			{
				if (license == null)
				{
					System.Console.Out.WriteLine(
						"License owner and key must be supplied to write them to file or registry");
					System.Environment.Exit(1);
				}
				
				// Both -r and -i take this path. The license is written to '<exe file
				// name>.config', which resolves against the current directory because only the
				// file name is kept; any existing config is first copied to a .bak file.
				System.String executablePath = Assembly.GetExecutingAssembly().Location;
				System.String exe = System.IO.Path.GetFileName(executablePath);
				System.String config = exe + ".config";
				if (System.IO.File.Exists(config))
					System.IO.File.Copy(config, config + ".bak");
				LicenseProperties.WriteLicenseDetailsToConfig(config, lo, lk);
				System.Console.Out.WriteLine("License written to configuration file");
				System.Environment.Exit(0);
			}
			else
			{
				if (license != null)
				{
					engine.LicenseProperties = license;
				}
			}

			// Bad arguments are reported only here, after version and license handling, so those
			// can exit first with their own codes.
			if (badArgs)
			{
				System.Console.Out.WriteLine(parseProblem);
				System.Environment.Exit(1);
			}
			
			if (needHelp)
			{
				PrintHelp();
				System.Environment.Exit(0);
			}
			
			// Setup from cmdline args
			if (user != null)
			{
				// Each command-line setting is copied to the engine and also exposed as a script
				// variable under a fixed name.
				engine.User = user;
				engine.SetVariable("user", user);
			}
			
			if (password != null)
			{
				engine.Password = password;
				// The variable holds SetCommand.PASSWORD_VALUE rather than the password itself,
				// which goes to engine.Password.
				engine.SetVariable("password", SetCommand.PASSWORD_VALUE);
			}
			
			if (host != null)
			{
				engine.RemoteHost = host;
				engine.SetVariable("host", host);
			}
			
			// port stays 0 unless it was parsed from the first argument, so 0 leaves the engine's
			// port unchanged.
			if (port > 0)
			{
				engine.Port = port;
				engine.SetVariable("port", System.Convert.ToString(port));
			}
			
			// Setup from config file
			if (configFilename != null)
			{
				System.Console.Out.WriteLine("Processing configuration file " + configFilename);
				ScriptResult result = engine.ExecuteScript(configFilename, false);
				// A failed config script is fatal only when a script file is also pending; in
				// interactive mode the shell still starts after the message is printed.
				if (result.ForceScriptExit)
				{
					System.String msg = "Failed to process configuration file " + configFilename;
					System.Console.Out.WriteLine(msg);
					
					if (scriptargs != null)
					{
						log.Warn(msg);
						engine.Quit();
						System.Environment.Exit(1);
					}
				}
			}
			
			// Run Script & exit
			if (scriptargs != null)
			{
				// Running a script file always ends the process, after the engine is quit: exit
				// code 1 if the result forces exit, otherwise 0.
				ScriptResult result = engine.ExecuteScript(scriptargs);
				engine.Quit();
				int exit = 0;
				if (result.ForceScriptExit)
				{
					exit = 1;
					System.Console.Out.Write("Failed to run script " + scriptargs);
					
					System.String lastEx = "";
					if (result.LastException != null)
						lastEx = " (" + result.LastException.Message + ")";

					System.Console.Out.WriteLine(lastEx);
				}
				System.Environment.Exit(exit);
			}
			
			// Immediate connection not possible
			if ((!engine.CanConnect() && !(user != null && password != null && host != null)) || dontConnect)
			{
				// No automatic open is attempted when -n was given, or when the engine says it
				// cannot connect and user, password and host were not all supplied on the command
				// line.
				System.Console.Out.WriteLine("Not connected");
			}
			else
			{
				// If the engine already holds a connected Ftp, no open command is run.
				if (engine.Ftp != null && engine.Ftp.IsConnected)
				{
					System.Console.Out.WriteLine("Opened connection to " + engine.RemoteHost);
				}
				else
				{
					// try to connect
					CommandResult result = engine.RunCommand("open");
					// Output handling mirrors RunShell; a ForceShellExit result ends the process
					// with code 1 before the shell starts.
					if (result != null)
					{
						if (engine.Debug)
						{
							System.String serverMessages = result.ServerMessageLog;
							if (serverMessages != null && serverMessages.Length > 0)
								System.Console.Out.WriteLine(serverMessages);
						}
						
						System.String msg = result.ShellOutput;
						if (msg != null)
							System.Console.Out.WriteLine(msg);
						if (result.ForceShellExit)
							System.Environment.Exit(1);
					}
				}
			}
			
			// Run shell
			try
			{
				// Reads from the console until end of input. An IOException is reported, and the
				// finally block quits the engine however the shell ends, including on exceptions.
				RunShell(engine, System.Console.In, System.Console.Out);
			}
			catch (System.IO.IOException e)
			{
				System.Console.Out.WriteLine("Failed to read command: " + e.Message);
			}
			finally
			{
				// In case someone hit ^c
				engine.Quit();
			}
		}
		
		/// <summary>
		/// The loop ends on end of input (ReadLine returns null) or when a result sets
		/// ForceShellExit. Blank lines are skipped without running anything, and a null result
		/// prints nothing.
		/// </summary>
		public static void  RunShell(ScriptEngine engine, System.IO.TextReader in_Renamed, System.IO.TextWriter out_Renamed)
		{
			while (true)
			{
				System.String prompt = GetPrompt(engine);
				out_Renamed.Write(prompt);
				System.String cmd = in_Renamed.ReadLine();
				if (cmd == null)
					break;
				
				cmd = cmd.Trim();
				if (cmd.Length == 0)
					continue;
				CommandResult result = engine.RunCommand(cmd.Trim());
				if (result != null)
				{
					// In debug mode the command is echoed only if EchoCommand is set (Main sets it
					// false); the collected server messages are then printed before the shell
					// output.
					if (engine.Debug)
					{
						if (engine.EchoCommand)
							out_Renamed.WriteLine(cmd);
						System.String serverMessages = result.ServerMessageLog;
						if (serverMessages != null && serverMessages.Length > 0)
							out_Renamed.WriteLine(serverMessages);
					}
					
					System.String msg = result.ShellOutput;
					if (msg != null)
						out_Renamed.WriteLine(msg);
					if (result.ForceShellExit)
						break;
				}
			}
		}
		
		/// <summary>
		/// Creates the log directory under the local application data folder if needed, replaces
		/// any existing appenders with one file appender, and logs at DEBUG level. An IOException
		/// while doing this ends the process with code 1.
		/// </summary>
		private static void  SetupLogging()
		{
			System.String appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			System.String logdir = System.IO.Path.Combine(appData, "Example Software");
			logdir = System.IO.Path.Combine(logdir, "norremexFTPnet PRO");
			logdir = System.IO.Path.Combine(logdir, "log");
			if (!System.IO.Directory.Exists(logdir))
				System.IO.Directory.CreateDirectory(logdir);

			try
			{
				EnterpriseDT.Util.Debug.Logger.ClearAppenders();
				EnterpriseDT.Util.Debug.Logger.AddAppender(new FileAppender(System.IO.Path.Combine(logdir, "rallatec.log")));	
				EnterpriseDT.Util.Debug.Logger.CurrentLevel = EnterpriseDT.Util.Debug.Level.DEBUG;
			}
			catch (System.IO.IOException e)
			{
				System.Console.Out.WriteLine("Failed to initialize: " + e.Message);
				System.Environment.Exit(1);
			}
		}

		/// <summary>
		/// Masks passwords before logging, in both the '-p secret' and '-psecret' forms. For
		/// example, args {'-p','x'} log '-p' and then '********'.
		/// </summary>
		private static void LogArgs(System.String[] args)
		{
			if (args.Length == 0)
				log.Debug("No args supplied");
			else
			{
				for (int i = 0; i < args.Length; i++)
				{
					System.String arg = args[i];
					if (i > 0 && args[i - 1] == "-p")
						arg = "********";
					else if (arg.StartsWith("-p") && arg.Length > 2)
						arg = "-p********";
					log.Debug("args[" + i + "]=" + arg);
				}
			}
		}
		
		/// <summary>
		/// The prompt reflects the engine's protocol: SFTP gives 'sftp&gt; ', either FTPS variant
		/// gives 'ftps&gt; ', and anything else gives 'ftp&gt; '.
		/// </summary>
		private static System.String GetPrompt(ScriptEngine engine)
		{
			if (engine.Protocol == FileTransferProtocol.SFTP)
				return "sftp> ";
			else if (engine.Protocol == FileTransferProtocol.FTPSExplicit || engine.Protocol == FileTransferProtocol.FTPSImplicit)
				return "ftps> ";
			else return "ftp> ";		
		}
		
		private static void  PrintHelp()
		{
			System.String usage = "[user@]host[:port] [-c configfile] [-f scriptfile] [-d] [-n] [-h] " +
				"[-p password] [-l licenseowner] [-k licensekey] [-r|-i]] [-v]";
			System.Console.Out.WriteLine(usage);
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
