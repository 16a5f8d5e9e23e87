namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Implements 'pwd' command
	/// </summary>
	class PwdCommand : ScriptCommand
	{
		/// <summary>
		/// Execute the command
		/// </summary>
		/// <param name="engine">Invoking script engine</param>
		/// <param name="ftp">current connection to the FTP server</param>
		/// <param name="command">command to execute</param>
		/// <param name="args">arguments to command</param>
		/// <returns>Command result</returns>
		public override EnterpriseDT.Net.Ftp.Script.CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string command, string args){
			// The directory goes only to the second result text, so it is shown to the user
			// without a separate log message.
			string remoteDir = ftp.ServerDirectory;		
			return new CommandResult(null, remoteDir);
		}
		
		/// <summary>
		/// Return help message for this command i.e.
		/// how to use the command, what it does etc.
		/// </summary>
		/// <returns>Help for this command</returns>
		public override string HelpMessage(){
			return "pwd - print the current remote working directory.";
		}
	}
}
