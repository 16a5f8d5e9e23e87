namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Implements 'rmdir' command
	/// </summary>
	class RmDirCommand : ScriptCommand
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

			// The whole argument string is the directory name, spaces included, with no splitting
			// as in put or rename.
			ftp.DeleteDirectory(args);
			
			CommandResult result = new CommandResult("Successfully removed directory " + args, 
					args + " removed");
			
			return result;
		}
		
		/// <summary>
		/// Return help message for this command i.e.
		/// how to use the command, what it does etc.
		/// </summary>
		/// <returns>Help for this command</returns>
		public override string HelpMessage(){
			return "rmdir remotedir - delete the remotedir directory. It must be empty.";
		}
	}
}
