/*
 * Parses the arguments of a script 'set' statement into a name and a value, then either applies a
 * recognised session setting to the script engine or stores a user variable. The name is split off
 * at the first '=' or, failing that, at the first space. A value wrapped in back-ticks is replaced
 * by the output of running it as a command. Each recognised key updates an engine property and
 * also records the value as a variable, which is what 'set' with no arguments lists; password-like
 * keys record a mask instead. Most rejected values come back as a failing CommandResult carrying a
 * ScriptException rather than as a thrown exception.
 */
namespace EnterpriseDT.Net.Ftp.Script
{
	using System;
	using System.Collections;
	using System.Text;
	using System.Net.Sockets;
	using EnterpriseDT.Net.Ftp;
	using EnterpriseDT.Net.Ftp.Ssl;
	using EnterpriseDT.Util.Debug;


	/// <summary>
	/// Handles the 'set' command.
	/// </summary>
	public class SetCommand : ScriptCommand
	{

		/// <summary>
		/// Value displayed for passwords in set messages
		/// </summary>
		public static String PASSWORD_VALUE = "********";

		/// <summary>
		/// Constructor
		/// </summary>
		public SetCommand() : base () {
			// Settings such as protocol, host and credentials are chosen before connecting, so
			// this command does not require a connection.
			MustBeConnected = false;
		}

		public override String HelpMessage() {
			return "set - set the value of a variable. Sets various parameters used during the session, " +
				"many of which are optional. Syntax is set name=value. Note that 'set' can be omitted.  " +
				"User defined variables can be created this way. If an unknown variable is set using the " +
				"'set' command, then a variable of that name and value is created. Use 'echo' to display " +
				"the values of variables, and 'set' with no parameters to show all the currently set variables";
		}

		/// <summary>
		/// Each branch returns directly, so one call changes at most one setting.
		/// </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp,
			string command, string args) {
			string msg = "";

			// With no arguments, the result carries a listing of every variable instead of
			// changing anything.
			if (args == null || args.Length == 0) {
				// list all variables
				return new CommandResult(null, printAllVariables(engine)); // name=value
			}

			// find equals
			int equalsPos = args.IndexOf('=');

			// if we are using a 'set' command on its own (since set is optional),
			// such as 'set key=val' or 'setkey=val' split on first space
			if (equalsPos < 0) {
				// Space is the fallback separator, so "host myserver" splits at index 4 into
				// "host" and "myserver". Because '=' is searched first, "a b=c" splits at the '='
				// and gives the key "a b".
				equalsPos = args.IndexOf(' ');
			}

			// if we didn't find either, it's an error
			if (equalsPos < 0) {
				msg = "Invalid command - no value supplied";
				// A lone word with neither separator, such as "debug", is rejected.
				return new CommandResult(msg, msg);
			}

			// def key
			string key = args.Substring(0, equalsPos).Trim();
			// The value is everything after the separator, trimmed, so "port = 21" gives the key
			// "port" and the value "21". An argument ending in '=' gives an empty value.
			string value = args.Substring(equalsPos+1).Trim();

			// check for execution of shell command between back-ticks
			if (value.StartsWith("`") && value.EndsWith("`")) {
				// Strips one back-tick from each end, so "`date`" becomes "date".
				string shellCmd = value.Substring(1, value.Length-1-1);
				// This runs before the key is lower-cased and matched. A back-ticked value on a
				// recognised key such as port therefore only stores a variable under the key as
				// typed and leaves the engine setting unchanged.
				return setFromShellCmd(engine, key, shellCmd);
			}

			// Key matching is case-insensitive. Values stay as typed unless a branch lower-cases
			// them.
			key = key.ToLower();

			// process 'set' names
			if (key.Equals("prot") || key.Equals("protocol")) {

				// can't change while connected
				if (ftp != null && ftp.IsConnected) {
					msg = "Cannot change protocol while connected";
					// The protocol can only change while disconnected; an open connection turns
					// this into an error result.
					return new CommandResult(true, msg, msg, new ScriptException(msg));
				}

				// def protocol
				FileTransferProtocol protocol = FileTransferProtocol.FTP;

				// sort protocol
				value = value.ToLower();
				if (value.Equals("ftp")) {
					protocol = FileTransferProtocol.FTP;
				}
				else if (value.Equals("sftp")
					|| value.Equals("ftps") 
					|| value.Equals("ftpse") 
					|| value.Equals("ftpsi")
					|| value.Equals("scp")) {
					// Only the secure protocols are gated on SupportsSSL; plain "ftp" is accepted
					// without the check.
					if (!engine.SupportsSSL()) {
						msg = "Protocol '" + value + "' not supported by this product";									
						return new CommandResult(true, msg, msg, new ScriptException(msg));
                    }
					if (value.Equals("sftp")) {
						protocol = FileTransferProtocol.SFTP;
					}
					else if (value.Equals("ftps") 
						|| value.Equals("ftpse")) {
						// "ftps" and "ftpse" are both aliases for explicit FTPS.
						protocol = FileTransferProtocol.FTPSExplicit;
					}
					else if (value.Equals("ftpsi")) {
						protocol = FileTransferProtocol.FTPSImplicit;
					}
					else if (value.Equals("scp")) {
						protocol = FileTransferProtocol.SCP;
					}
				}
				else {
					msg = "Unknown protocol '" + value + "'";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));															
				}

				// finally set value
				engine.Protocol = protocol;
				// The variable keeps the lower-cased alias that was typed (for example "ftpse"),
				// while the message shows the enum name.
				engine.SetVariable("protocol", value);		
												
				msg = "Set protocol = " + protocol;
				return new CommandResult(msg, msg);							
				
			} else if (key.Equals("recordfile")) {

				// The path is stored as given, with no check that it exists.
				engine.RecordFile = value;
				engine.SetVariable("recordfile", value);
				msg = "Set recordfile = " + value;
				return new CommandResult(msg, msg);    				
  
			} else if (key.Equals("connectmode")) {
				
				// parse connect mode
				value = value.ToLower();
				
				// def connect mode
				FTPConnectMode connectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.PASV;

				// sort connect mode
				if (value.Equals("pasv") || value.Equals("passive"))
					connectMode = FTPConnectMode.PASV;
				else if (value.Equals("active"))
					connectMode = FTPConnectMode.ACTIVE;
				else {
					msg = "Unknown connect mode '" + value + "'";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));															
				}
					
				engine.ConnectMode = connectMode;
				// The variable holds the lower-cased word, for example "passive", rather than the
				// enum name PASV.
				engine.SetVariable("connectmode", value);
				msg = "Set connect mode = " + connectMode;
				return new CommandResult(msg, msg);	
				
			} else if (key.Equals("user") || key.Equals("username")) {

				engine.User = value;
				// The variable is stored under the key actually typed, so "set username=x" records
				// 'username', not 'user'. Later branches follow the same pattern.
				engine.SetVariable(key, value);				
				msg = "Set user = " + value;
				return new CommandResult(msg, msg);      				
				
			} else if (key.Equals("password") || key.Equals("pwd") || key.Equals("pass")) {

				engine.Password = value;
				// The real password goes only to engine.Password. The variable holds
				// PASSWORD_VALUE, so listing or echoing variables does not show it.
				engine.SetVariable(key, PASSWORD_VALUE);
				msg = "Set password";
				return new CommandResult(msg, msg);			
				
			} else if (key.Equals("maxsslversion") || key.Equals("maxtlsversion")) {
				
				if (!engine.SupportsSSL()) {
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				} 
				// parseSSLVersion maps unrecognised text to TLS 1.2 without an error, while the
				// variable keeps the raw text.
				engine.MaxSSLVersion = parseSSLVersion(value);
				engine.SetVariable(key, value);
				msg = "Set max TLS version";
				return new CommandResult(msg, msg);     			
			}
			else if (key.Equals("clientcert") || key.Equals("clientcertificate")) {
				
				if (!engine.SupportsSSL()){
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}
				engine.ClientCertificate = value;
				engine.SetVariable(key, value);		
				msg = "Set client certificate";
				return new CommandResult(msg, msg);						
				
			}
			else if (key.Equals("certpassword") || key.Equals("certpwd")) {

				if (!engine.SupportsSSL()){
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}
				engine.ClientPassphrase = value;
				// The passphrase is masked in the variable the same way as the login password.
				engine.SetVariable(key, PASSWORD_VALUE);		
				msg = "Set client certificate passphrase";
				return new CommandResult(msg, msg);			
				
			}			
			else if (key.Equals("servervalidation")) {		

				if (!engine.SupportsSSL()) {
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}

				value = value.ToLower();
				// Only "true" or "false" (any case) are accepted; anything else returns an error
				// and leaves the setting unchanged.
				if (value.Equals("true"))
					engine.ServerValidation = true;
				else if (value.Equals("false"))
					engine.ServerValidation = false;
				else {
					msg = "Unknown flag for checkservercert '" + value + 
						"' (expecting 'true' or 'false')";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));																		
				}

				engine.SetVariable(key, value);
				
				msg = "Set check server certificate " + value;
				return new CommandResult(msg, msg);		
				
			} else if (key.Equals("cn") || key.Equals("commonname")) {
				
				if (!engine.SupportsSSL()) {
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}

				engine.CommonName = value;	
				engine.SetVariable(key, value);
				msg = "Set server common name";
				return new CommandResult(msg, msg);	
				
			} else if (key.Equals("ignorecn") || key.Equals("ignorecommonname")) { 
				
				if (!engine.SupportsSSL()) {
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}

				value = value.ToLower();
				// Uses the same strict true/false parsing as servervalidation.
				if (value.Equals("true"))
					engine.IgnoreCommonName = true;
				else if (value.Equals("false"))
					engine.IgnoreCommonName = false;
				else {
					msg = "Unknown flag for ignorecommonname '" + value + 
						"' (expecting 'true' or 'false')";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));																		
				}

				engine.SetVariable(key, value);
				msg = "Set server common name";
				return new CommandResult(msg, msg);	
				
			} else if (key.Equals("knownhosts")) { 
				
				if (!engine.SupportsSSL()) {
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}

				engine.KnownHosts = value;	
				engine.SetVariable(key, value);
				msg = "Set knownhosts";
				return new CommandResult(msg, msg);	
				
			} else if (key.Equals("serverkey") || key.Equals("serverpublickey")) { 
				
				if (!engine.SupportsSSL()) {
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}

				engine.ServerPublicKey = value;	
				engine.SetVariable(key, value);
				msg = "Set server public key";
				return new CommandResult(msg, msg);	
				
			} else if (key.Equals("clientkey") || key.Equals("clientprivatekey")) { 
				
				if (!engine.SupportsSSL()) {
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}

				engine.ClientPrivateKey = value;
				engine.SetVariable(key, value);
				msg = "Set client private key";
				return new CommandResult(msg, msg);	
				
			} else if (key.Equals("clientkeypass") || key.Equals("clientprivatekeypass")) { 
				
				if (!engine.SupportsSSL()){
					msg = key + "' not supported by this product";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}
				engine.ClientPrivateKeyPass = value;
				// The key passphrase is masked in the variable like the other secrets.
				engine.SetVariable(key, PASSWORD_VALUE);		
				msg = "Set client private key passphrase";
				return new CommandResult(msg, msg);						
				
			} else if (key.Equals("host") || key.Equals("remotehost")) {	
			
				// standardise value on lower case
				value = value.ToLower();

				// The host is lower-cased before it is stored, so the variable and the engine hold
				// the same form.
				engine.RemoteHost = value;
				engine.SetVariable(key, value);
				msg = "Set host = " + value;
				return new CommandResult(msg, msg);							
				
			} else if (key.Equals("port")) {

				try {
					// A non-numeric value raises FormatException, which becomes an error result.
					// No range check is made, and the variable is set only after a successful
					// parse.
					engine.Port = Int32.Parse(value);
				} catch (System.FormatException) {
					msg = "Failed to set port - value '" + value + "' not understood";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));															
				}

				engine.SetVariable(key, value);
				msg = "Set port = " + value;
				return new CommandResult(msg, msg);	
				
			} else if (key.Equals("dataports")) {		
			
															
				int dashPos = value.IndexOf('-');
				// Needs a dash that is neither first nor last. For "5000-5100", dashPos is 4,
				// giving lo=5000 and hi=5100. Both "-5100" and "5000-" skip straight to the error.
				// Int32.Parse tolerates surrounding spaces, so "5000 - 5100" also works.
				if ((dashPos > 0) && (dashPos+1 < value.Length)) {
					try {
						int lo = Int32.Parse(value.Substring(0, dashPos)); // read port 1
						int hi = Int32.Parse(value.Substring(dashPos+1)); // read port 2
					
						// hi must be strictly greater than lo, so "5000-5000" is rejected.
						if (hi > lo) {
							// valid values, correct way round
							engine.SetActivePortRange(lo, hi);		
							engine.SetVariable(key, value);
							msg = "Set dataports = " + value;
							return new CommandResult(msg, msg);							
						} else {
							// values incorrect way round
							msg = "Failed to set dataports - the high port (" 
								+ hi + ") must be greater than the low port (" 
								+ lo + ")";
							return new CommandResult(true, msg, msg,
									new ScriptException(msg));															
						}
					} catch (System.FormatException) {
						// fall through (must have been a number format error)
					}
				}
				
				// reach here if neither valid solution has been found	
				msg = "Failed to set dataports - value '" + value + "' not understood";
				// Reached when the dash is misplaced or either part is not a number.
				return new CommandResult(true, msg, msg,
						new ScriptException(msg));															
				
			} else if (key.Equals("localdir")) {
			
				engine.LocalDir = value;
				engine.SetVariable(key, value);
				msg = "Set local directory = " + value;
				return new CommandResult(msg, msg);			
				
			} else if (key.Equals("debug")) {

				value = value.ToLower();
				// Any other word leaves Debug unchanged but is still stored as the variable. The
				// message reports the resulting state, not the typed word.
				if (value.Equals("off") || value.Equals("false"))
					engine.Debug = false;
				else if (value.Equals("on") || value.Equals("true"))
					engine.Debug = true;

				engine.SetVariable(key, value);
				msg = "Set debug " + (engine.Debug? "on" : "off");
				return new CommandResult(msg, msg);							
				
			} else if (key.Equals("logfile")) {

				engine.LogFile = value;
				engine.SetVariable(key, value);
				msg = "Set logfile = " + value;
				return new CommandResult(msg, msg);			
				
			} else if (key.Equals("loglevel")) {
				
				// A default of 4 corresponds to DEBUG in the mapping below.
				int level = 4;
				try {
					level = Int32.Parse(value);
				} catch (System.FormatException) {
					// fall back to the default log level
					engine.LogLevel = Level.DEBUG;
					// A non-numeric level is not an error. The level falls back to DEBUG, and the
					// variable records DEBUG's numeric value instead of the typed text.
					engine.SetVariable(key, Level.DEBUG.GetLevel().ToString());
					msg = "Failed to read loglevel '" + value 
						+ " - set default log level = " + Level.DEBUG;
					return new CommandResult(msg, msg);							
				}

				Level setLevel = Level.DEBUG;
				// The numbers 0 to 5 run from OFF to ALL. Any other number, for example 9, also
				// gives DEBUG, while the variable keeps "9".
				switch (level) {
					case 0: setLevel = Level.OFF; break;
					case 1: setLevel = Level.FATAL; break;
					case 2: setLevel = Level.ERROR; break;
					case 3: setLevel = Level.INFO; break;
					case 4: setLevel = Level.DEBUG; break;
					case 5: setLevel = Level.ALL; break;	
					default: setLevel = Level.DEBUG; break;
				}
				engine.LogLevel = setLevel;
				engine.SetVariable(key, value);
				msg = "Set log level = " + setLevel;
				return new CommandResult(msg, msg);							
				
			} else if (key.Equals("timeout")) {

				try {
					// The variable and the message are set only once the parse succeeds.
					engine.Timeout = Int32.Parse(value);
					engine.SetVariable(key, value);
					msg = "Set timeout = " + value;
					return new CommandResult(msg, msg);	
				} catch (System.FormatException ) {
					msg = "Could not set timeout - invalid value '" + value + "'";
					return new CommandResult(true, msg, msg,
						new ScriptException(msg));
				}

			} else {

				// not matched, but verify they don't have $ to retrieve another variable
				return createVariable(engine, key, value);			
			}			
			
		}

		/// <summary>
		/// Accepts a dotted form ("tls1.2") or a compact form ("tls12") in any case; unmatched text
		/// yields TLS12.
		/// </summary>
		private SSLFTPSSLVersion parseSSLVersion(string value) {
			value = value.ToLower();
			if (value == "tls1.3" || value == "tls13") {
				return SSLFTPSSLVersion.TLS13;
			} else if (value == "tls1.1" || value == "tls11") {
				return SSLFTPSSLVersion.TLS11;
			} else if (value == "tls1.2" || value == "tls12") {
				return SSLFTPSSLVersion.TLS12;
			} else if (value == "tls1.0" || value == "tls10") {
				return SSLFTPSSLVersion.TLS1;
			} else {
				return SSLFTPSSLVersion.TLS12;
			}
		}

		/// <summary>
		/// Print all the variables held in engine
		/// to a newline separated string
		/// </summary>
		/// <param name="engine">Script engine instance</param>
		/// <returns></returns>
		private string printAllVariables(ScriptEngine engine) {
			
			// get an enumerator over all the variables
			IDictionaryEnumerator varEnum = engine.VariablesMap.GetEnumerator();
			// Entries are joined as name=value in the dictionary's enumeration order. An empty map
			// gives an empty string.
			StringBuilder lst = new StringBuilder();
			bool haveMore = varEnum.MoveNext();
			while (haveMore) {
					string key = (string)varEnum.Key;
					// Looks the value up by key rather than reading varEnum.Value; both refer to
					// the same entry.
					ScriptVariable var = (ScriptVariable)engine.VariablesMap[key];
					lst.Append(key).Append("=").Append(var.Value);
					haveMore = varEnum.MoveNext();
					// The separator "\n\r" is placed only between entries, so there is none after
					// the last one.
					if (haveMore) {
						// add separator
						lst.Append("\n\r");
					}
														
			} // while
			return lst.ToString();
		}
			

		/// <summary>
		/// Values that are not matched are assumed to be intended as 
		/// 'create variable'. Can be value or "$var" which retrieves variable 'var'
		/// </summary>
		/// <param name="engine"></param>
		/// <param name="key"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		private CommandResult createVariable(ScriptEngine engine, string key, string value) {
			
			// A value of "$name" copies the current value of variable 'name'; any other value is
			// stored literally.
			string msg;
			
			// check its not an attempt to retrieve another variable by name
			if (value.Length > 0 && value[0] == '$') {
				// retrieve value of this variable we want to copy in
				string valueKey = value.Substring(1);
				ScriptVariable varValue = engine.GetVariable(valueKey);
				// if it's null, was not found
				if (varValue == null) {
					msg = "Unknown variable '" + valueKey + "'";
					// An unknown source variable creates nothing and returns a plain message
					// without the error flag.
					return new CommandResult(msg, msg);
				}
				value = varValue.Value;
			}

			// set the value as requested
			engine.SetVariable(key, value);
			
			msg = "Created variable '" + key + "'";
			return new CommandResult(msg, msg);			
		}

		/// <summary>
		/// Create a variable from the shell command output.
		/// </summary>
		/// <param name="engine"></param>
		/// <param name="key"></param>
		/// <param name="shellCmd"></param>
		/// <returns></returns>
		private CommandResult setFromShellCmd(ScriptEngine engine, string key, string shellCmd) {

			// run the command
			CommandResult result = engine.RunCommand(shellCmd);

			// set variable from shell command output
			engine.SetVariable(key, result.ShellOutput);
			
			// The variable is set from ShellOutput of the engine's RunCommand result; the
			// command's own success or failure is not examined here.
			string msg = "Created variable '" + key + "' from output of '" + shellCmd + "' command";
			return new CommandResult(msg, msg);			
		}

	} // SetCommand
} // namespace
