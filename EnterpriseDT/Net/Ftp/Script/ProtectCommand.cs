using System;
using EnterpriseDT.Net.Ftp.Ssl;
namespace EnterpriseDT.Net.Ftp.Script
{
	
	/// <summary>
	/// Implements 'protect' command
	/// </summary>
	class ProtectCommand : ScriptCommand
	{
		/// <summary>
		/// Execute the command
		/// </summary>
		/// <param name="engine">Invoking script engine</param>
		/// <param name="ftp">current connection to the FTP server</param>
		/// <param name="command">command to execute</param>
		/// <param name="args">arguments to command</param>
		/// <returns>CommandResult The result of executing the command</returns>
		public override EnterpriseDT.Net.Ftp.Script.CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string command, string args){

			// Without secure support every protect variant fails before the protocol or the
			// argument is looked at.
			if(!engine.SupportsSSL()){
				string m = "protect is not supported in this product";
				return new CommandResult(true, m, m);
			}

			// Only explicit FTPS qualifies; implicit FTPS and SFTP are both refused here.
			if( engine.Protocol != FileTransferProtocol.FTPSExplicit){
				// fail - user is using the product incorrectly
				string msg = "protect can only be called for the ftps protocol";
				return new CommandResult(true, msg, msg);
			}

			// prot [cp]
			// cp : c - Clear
			//      p - Private
			// Default : P protection
			SSLFTPDataProtectionType pm = SSLFTPDataProtectionType.Private;
			// The command name is matched case-sensitively, but the argument is compared
			// upper-cased, so 'P', 'p' and 'Private' are all accepted.
			if(command.Equals("private") || args.ToUpper().Equals("private".ToUpper()) || args.ToUpper().Equals("p".ToUpper())){
				pm = SSLFTPDataProtectionType.Private;
			}else if(command.Equals("clear")|| args.ToUpper().Equals("clear".ToUpper()) || args.ToUpper().Equals("c".ToUpper())){
				pm = SSLFTPDataProtectionType.Clear;
			}else{
				// An empty or unknown argument to plain 'protect' lands here, so the Private
				// default above never takes effect on its own.
				string msg = "'"+args+"' is not 'private' or 'clear'";
				return new CommandResult(true, msg, msg);
			}	
			
			// The cast holds only because the protocol check above admits FTPSExplicit alone.
			SSLFTPClient sftp = (SSLFTPClient)ftp.ActiveClient;
			sftp.Prot(pm);
			
			return new CommandResult(command + " succeeded", command+" succeeded");

		}
		
		/// <summary>
		/// Return help message for this command i.e.
		/// how to use the command, what it does etc.
		/// </summary>
		/// <returns>Help for this command</returns>
		public override string HelpMessage(){
			return "protect (prot) - Change the protection level of the data channel. " +
				"Supported options are 'clear' (or 'c') to set data channels to unencrypted " +
				"and  'private' (or 'p') to set data channels to encrypted. " +
				"e.g. 'protect clear' or 'prot c'. Alternatively 'private' has the same effect "+
				"as 'protect private', and 'clear' has the same effect as 'protect clear'. ";
		}
	}
}
