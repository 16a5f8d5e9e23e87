using System;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
using SiteCommands;

namespace SiteCommands {
	
	/// <summary>
	/// Handles the 'site' command, executing SITE command on the server.
	/// </summary>
	class SiteCommand : ScriptCommand
	{
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp,
			string command, string args) {

			// SFTP and SCP have no SITE command, so it is refused for both before the connection
			// is used.
			if (engine.Protocol == FileTransferProtocol.SFTP || engine.Protocol == FileTransferProtocol.SCP) {
				string msg = "site not supported for SFTP";
				return new CommandResult(true, msg, msg,
				new ScriptException(msg));
			}
			
			// execute command
			FTPReply rc = ftp.InvokeSiteCommand(args);			
			
			// create message
			string success = command;
			// Success means the server reply code starts with "2", e.g. "200". Any other reply
			// counts as failure but still returns a normal result, not an error.
			success += (rc.ReplyCode.StartsWith("2")) ? " succeeded" : " failed";
			
			// return message 
			return new CommandResult(success, success);	
		}
		
		public override string HelpMessage() {
			return "site - execute a SITE command on the server.";
		}
	}

} // ns
