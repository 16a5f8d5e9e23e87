using System;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Implements 'site' command
	/// </summary>
	class SiteCommand : ScriptCommand
	{
		
		/// <summary>
		/// Execute the command
		/// </summary>
		/// <param name="engine">Invoking script engine</param>
		/// <param name="ftp">current connection to the FTP server</param>
		/// <param name="command">command to execute</param>
		/// <param name="args">arguments to command</param>
		/// <returns>Result of the command</returns>
		public override EnterpriseDT.Net.Ftp.Script.CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string command, string args){

			// SCP is refused too, though the message mentions only SFTP.
			if(engine.Protocol == FileTransferProtocol.SFTP || engine.Protocol == FileTransferProtocol.SCP){
				string msg = "site not supported for SFTP";
				return new CommandResult(true, msg, msg, new ScriptException(msg));
			}
			// The reply's first digit decides the outcome: any 2xx counts as success, everything
			// else, including 1xx and 3xx, as failure.
			FTPReply reply = ftp.InvokeSiteCommand(args, Array.Empty<string>());
			
			String shellOutText = command;
			
			if (reply.ReplyCode.StartsWith("2"))
				shellOutText += " succeeded";
			else
				shellOutText += " failed";
				
			return new CommandResult(shellOutText, shellOutText);
		}
		
		/// <summary>
		/// Return help message for this command i.e.
		/// how to use the command, what it does etc.
		/// </summary>
		/// <returns>Help for this command</returns>
		public override string HelpMessage(){
			return "site - execute a SITE command on the server.";
		}
	}
}
