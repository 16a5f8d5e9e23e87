/*
 * Runs the command-line shell. It sets up file logging, parses an optional '[user@]host[:port]'
 * argument and option flags, then takes one of several paths: print the version, print usage,
 * write licence details to a configuration file, run a batch script and exit, or open a connection
 * and read commands interactively. All state flows through one ScriptEngine, which holds
 * credentials, host, port, licence and the current connection. The command line fills the engine,
 * an optional configuration script can change it, and then the 'open' command and the read loop
 * use it. The early-exit paths use code 1 for failure and 0 for success.
 */
using System;
using System.IO;
using System.Reflection;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util;
using EnterpriseDT.Util.License;

namespace FtpShell
{
    internal class ShellProgram
    {
        /// <summary>
        /// Shared logger for this class; its output goes to the file appender that SetupLogging
        /// installs.
        /// </summary>
        private static EnterpriseDT.Util.Debug.Logger logger = EnterpriseDT.Util.Debug.Logger.GetLogger("FTPShell");

        // The main entry point for the application.
        [STAThread]
        public static void Main(string[] args)
        {
            // Logging is configured first so that the argument dump that follows reaches the log
            // file.
            SetupLogging();
            LogSuppliedArgs(args);


            ScriptEngine engine = null;
            try
            {
                // create a shell to hold the connection
                engine = new ScriptEngine();
                engine.Debug = false;  // change this to enable logging
                engine.EchoCommand = false;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Failed to initialize: " + e.Message);
                Environment.Exit(1);
            }

            // Values gathered from the command line. Null, zero or false means not supplied, and
            // only supplied values are later copied to the engine.
            String user = null;
            String password = null;
            string host = null;
            string script = null;
            string config = null;
            String licenseOwner = null;
            string licenseKey = null;
            bool noConnect = false;
            Boolean debug = false;
            bool noShell = false;
            Int32 port = 0;
            int optionIndex = 0;
            bool error = false;
            string errorMsg = "";
            bool update = false;
            bool ini = false;
            bool version = false;

            if (args.Length > 0)
            {
                // first argument optionally contains the host
                if (!args[0].Trim().StartsWith("-"))
                {
                    // A first argument that does not start with '-' is the target, so option
                    // parsing starts at index 1 instead of 0.
                    host = args[0].Trim();
                    optionIndex = 1;

                    // look for optional user name
                    int i;
                    if ((i = host.IndexOf('@')) > 0)
                    {
                        user = host.Substring(0, i);
                        host = host.Substring(++i);
                    }

                    // look for optional port
                    if ((i = host.IndexOf(':')) > 0)
                    {
                        string ii = host;
                        host = ii.Substring(0, i);
                        try
                        {
                            port = Int32.Parse(ii.Substring(++i));
                        }
                        catch (FormatException e)
                        {
                            // A bad port is recorded rather than reported here, so option errors
                            // can be appended and everything is shown together later.
                            errorMsg = "Could not determine port number: '" + args[0] + "'. ";
                            error = true;
                        }
                    }
                }

                // In the option string, a letter followed by ':' takes a value: c, f, p, o, y, e,
                // l and k take values, while d, n, h, r, i and v are plain flags.
                GetOpt opt = new GetOpt("FTPShell", args, optionIndex, "c:df:nhp:o:y:e:l:k:riv");
                int argc;
                while ((argc = opt.Getopt()) != -1)
                {
                    switch (argc)
                    {
                        case 'c':
                            config = opt.OptArg;
                            break;
                        case 'd':
                            debug = true;
                            break;
                        case 'f':
                            script = opt.OptArg;
                            break;
                        case 'n':
                            noConnect = true;
                            break;
                        case 'h':
                            noShell = true;
                            break;
                        case 'p':
                            password = opt.OptArg;
                            break;
                        case 'i':
                            ini = true;
                            break;
                        case 'r':
                            update = true;
                            break;
                        case 'l':
                            licenseOwner = opt.OptArg;
                            break;
                        case 'k':
                            licenseKey = opt.OptArg;
                            break;
                        case 'v':
                            version = true;
                            break;
                        case '?':
                            // The parser returns '?' for an unrecognised option; that case and any
                            // letter without its own case set the error flag. The parser's own
                            // messages are appended to errorMsg after the loop.
                            error = true;
                            break;
                        default:
                            error = true;
                            break;
                    }
                }

                errorMsg += opt.ErrorMessages;
            }


            if (debug)
            {
                // -d can only switch debug on; Main already set it off on the engine.
                engine.Debug = true;
            }

            if (version)
            {
                // -v is handled before licence, error and usage checks and exits with code 0, even
                // if other options were wrong.
                string mess = EnterpriseDT.Net.Ftp.Script.VersionCommand.VersionMessage(new ExFTPConnection());
                System.Console.Out.WriteLine(mess);
                Environment.Exit(0);
            }

            LicenseProperties lp = null;
            // A licence is built only when both owner and key are given. An expired one stops the
            // program with code 1 before anything else runs.
            if (licenseOwner != null && licenseKey != null)
            {
                lp = new LicenseProperties(licenseOwner, licenseKey);
                if (lp.ExpiryDate.CompareTo(DateTime.Now) < 0)
                {
                    Console.Out.WriteLine("Supplied license is expired");
                    Environment.Exit(1);
                }
            }

            // Both -r and -i take this path. The file name is the running assembly's file name
            // plus '.config', which is a relative path and so is resolved against the current
            // directory. An existing file is first copied to '.bak', overwriting any older backup.
            if (update | ini)
            {
                if (lp == null)
                {
                    Console.Out.WriteLine("License owner and key must be supplied to write them to file or registry");
                    Environment.Exit(1);
                }

                string filePath = Assembly.GetExecutingAssembly().Location;
                string fileName = Path.GetFileName(filePath);

                string configFile = fileName + ".config";
                if (File.Exists(configFile))
                    File.Copy(configFile, configFile + ".bak", true);

                LicenseProperties.WriteLicenseDetailsToConfig(configFile, licenseOwner, licenseKey);
                System.Console.Out.WriteLine("License written to configuration file");
                Environment.Exit(0);
            }
            else
            {
                // Without -r or -i, a supplied licence is stored on the engine, where the open
                // command reads it.
                if (lp != null)
                {
                    engine.LicenseProperties = lp;
                }
            }

            // Errors are reported only after the version and licence handling, so -v, -r and -i
            // still act on a command line that also contained errors.
            if (error)
            {
                Console.Out.WriteLine(errorMsg);
                Environment.Exit(1);
            }

            if (noShell)
            {
                // -h prints usage and exits with code 0 instead of starting the shell, unless an
                // error has already ended the program.
                Usage();
                Environment.Exit(0);
            }

            if (user != null)
            {
                // Each supplied value is set on the engine and also stored as an engine variable
                // of the same name.
                engine.User = user;
                engine.SetVariable("user", user);
            }

            if (password != null)
            {
                engine.Password = password;
                // The password variable receives SetCommand.PASSWORD_VALUE instead of the password
                // itself; only the engine property holds the real password.
                engine.SetVariable("password", SetCommand.PASSWORD_VALUE);
            }

            if (host != null)
            {
                engine.RemoteHost = host;
                engine.SetVariable("host", host);
            }

            if (port > 0)
            {
                engine.Port = port;
                // The port variable is stored as text, e.g. 2121 becomes '2121'.
                engine.SetVariable("port", Convert.ToString(port));
            }


            if (config != null)
            {
                Console.Out.WriteLine("Processing configuration file " + config);

                // The configuration script runs before any connection decision, so it can set
                // engine values that the open step uses. A failure ends the program with code 1
                // only when a batch script was also requested; otherwise the failure is printed
                // and start-up continues.
                ScriptResult result = engine.ExecuteScript(config, false);
                if (result.ForceScriptExit)
                {
                    string message = "Failed to process configuration file " + config;
                    Console.Out.WriteLine(message);
                    if (script != null)
                    {
                        // script failed, no point in continuing
                        logger.Warn(message);
                        engine.Quit();

                        // quit with an error code
                        System.Environment.Exit(1);
                    }
                }
            }

            // if we have a batch file then run it and quit
            if (script != null)
            {
                // In batch mode the script runs, the engine is quit, and the process exits with
                // code 0, or with code 1 when the script forced an exit.
                ScriptResult result = engine.ExecuteScript(script);
                engine.Quit();

                int exitCode = 0;

                if (result.ForceScriptExit)
                {
                    exitCode = 1;
                    Console.Out.Write("Failed to run script " + script);
                    string optMess = "";
                    // The last exception's message is added in brackets after the failure line
                    // when there is one; otherwise only a line break follows.
                    if (result.LastException != null)
                        optMess = " (" + result.LastException.Message + ")";

                    Console.Out.WriteLine(optMess);
                }

                // quit with a success or failure code
                System.Environment.Exit(exitCode);
            }

            // can only connect if no -n option was set, and if username/password/host set
            else if ((!engine.CanConnect() && (user == null || password == null || host == null)) | noConnect)
            {
                // user does not want to connect or have no means of connecting
                Console.Out.WriteLine("Not connected");

            }
            else if (engine.Ftp != null && engine.Ftp.IsConnected == true)
            {
                // already have a connection
                Console.Out.WriteLine("Opened connection to " + engine.RemoteHost);
            }
            else
            {
                // open the new connection
                CommandResult result = engine.RunCommand("open");
                // This is reached only when the engine has no open connection, -n was not given,
                // and either the engine can connect or user, password and host all came from the
                // command line. The result is reported as in RunShell: the server log only in
                // debug mode, then the output. A forced shell exit ends the process with code 1
                // before the read loop starts.
                if (result != null)
                {
                    // report any debug output from the command
                    if (engine.Debug)
                    {
                        String serverLog = result.ServerMessageLog;
                        if (serverLog != null && serverLog.Length > 0)
                            Console.Out.WriteLine(serverLog);
                    }

                    // report the output of the command
                    String output = result.ShellOutput;
                    if (output != null)
                        Console.Out.WriteLine(output);

                    // close the shell if the command failed
                    if (result.ForceShellExit)
                        Environment.Exit(1);
                }
            }


            // run shell from stdin
            try
            {
                // An IOException while reading commands ends the shell with a message instead of
                // an unhandled exception.
                RunShell(engine, Console.In, Console.Out);
            }
            catch (IOException e)
            {
                Console.Out.WriteLine("Failed to read command: " + e.Message);
            }
            finally
            {
                // always close the engine so that streams get closed
                engine.Quit();
            }
        }



        /// <summary>
        /// Writes a prompt, reads a line and runs it, repeating until input ends or a result forces
        /// a shell exit. Blank lines are skipped without running a command. Because reader and
        /// writer are parameters, the loop works on any text streams, not only the console.
        /// </summary>
        public static void RunShell(ScriptEngine engine, TextReader reader, TextWriter writer)
        {
            while (true)
            {
                writer.Write(CommandPrompt(engine));

                String command = reader.ReadLine();
                // A null line means end of input, such as a closed standard input or the end of
                // piped text, and ends the loop quietly.
                if (command == null)
                    return;
                command = command.Trim();
                if (command.Length == 0)
                    continue;

                CommandResult result = engine.RunCommand(command.Trim());
                if (result != null)
                {
                    // report any debug output from the command
                    if (engine.Debug)
                    {
                        // The command is echoed only when both debug and echo are on; Main sets
                        // echo off when it creates the engine.
                        if (engine.EchoCommand)
                            writer.WriteLine(command);

                        String serverLog = result.ServerMessageLog;
                        if (serverLog != null && serverLog.Length > 0)
                            writer.WriteLine(serverLog);
                    }

                    // report the output of the command
                    String output = result.ShellOutput;
                    // Output is printed whenever it is non-null, even for failed commands, so
                    // error text reaches the user before a forced exit.
                    if (output != null)
                        writer.WriteLine(output);

                    // close the shell if the command failed
                    if (result.ForceShellExit)
                        return;
                }
            }
        }


        /// <summary>
        /// Configure logging
        /// </summary>
        private static void SetupLogging()
        {
            // Logs go to a 'log' folder nested under the user's local application data folder,
            // which is created if missing. Existing appenders are cleared first, so the single log
            // file is the only output, at DEBUG level. An IOException while adding it ends the
            // program with code 1.
            string utilDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            utilDir = Path.Combine(utilDir, "IxroRio");
            utilDir = Path.Combine(utilDir, "zalvoTro PRO");
            utilDir = Path.Combine(utilDir, "log");

            if (!Directory.Exists(utilDir))
                Directory.CreateDirectory(utilDir);

            try
            {
                Logger.ClearAppenders();
                Logger.AddAppender(new FileAppender(Path.Combine(utilDir, "edtftp.log")));
                Logger.CurrentLevel = Level.DEBUG;
            }
            catch (IOException e)
            {
                Console.Out.WriteLine("Failed to initialize: " + e.Message);
                Environment.Exit(1);
            }
        }


        /// <summary>
        /// Debug output all args supplied
        /// </summary>
        /// <param name="args"></param>
        private static void LogSuppliedArgs(string[] args)
        {
            if (args.Length == 0)
                logger.Debug("No args supplied");
            else
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];
                    // Values of -p and -k are masked in both forms. For example, '-p secret' logs
                    // '-p' then '********', and '-psecret' logs '-p********'. A bare '-p' is
                    // logged as is, because the attached form requires more than two characters.
                    if (i > 0 && (args[i - 1] == "-p" || args[i - 1] == "-k"))
                        arg = "********";
                    else if (arg.Length > 2 && (arg.StartsWith("-p") || arg.StartsWith("-k")))
                        arg = arg.Substring(0, 2) + "********";
                    logger.Debug("args[" + i.ToString() + "]=" + arg);
                }
            }
        }


        /// <summary>
        /// Generate a command prommpt based on the transfer protocol
        /// </summary>
        /// <param name="engine"></param>
        /// <returns> A command prompt</returns>
        private static string CommandPrompt(ScriptEngine engine)
        {
            // Explicit and implicit FTPS share one prompt. Every protocol other than SFTP and the
            // two FTPS modes, SCP included, gets 'ftp> '.
            if (engine.Protocol == FileTransferProtocol.SFTP)
                return "sftp> ";
            else if (engine.Protocol == FileTransferProtocol.FTPSExplicit || engine.Protocol == FileTransferProtocol.FTPSImplicit)
                return "ftps> ";
            else
                return "ftp> ";
        }


        /// <summary>
        /// Display the command line options
        /// </summary>
        private static void Usage()
        {
            string usage = "[user@]host[:port] [-c configfile] [-f scriptfile] [-d] [-n] [-h] [-p password] [-l licenseowner] [-k licensekey] [-r|-i]] [-v]";
            Console.Out.WriteLine(usage);
            Console.Out.WriteLine("-c configfile   :  configuration script to run before connecting ");
            Console.Out.WriteLine("-f scriptfile   :  script to execute. Will terminate when script complete (no shell) ");
            Console.Out.WriteLine("-d              :  run with debug switched on ");
            Console.Out.WriteLine("-n              :  do not connect to the server (default is to connect ");
            Console.Out.WriteLine("                   if credentials and host supplied)");
            Console.Out.WriteLine("-h              :  display this help");
            Console.Out.WriteLine("-p password     :  set the user password");
            Console.Out.WriteLine("-l licenseowner :  specify the license owner.");
            Console.Out.WriteLine("-k licensekey   :  specify the license key");
            Console.Out.WriteLine("-r              :  update the registry with the supplied license owner and key");
            Console.Out.WriteLine("-i              :  write a configuration file with the supplied license owner and key");
            Console.Out.WriteLine("-v              :  print version details");
        }
    }
}
