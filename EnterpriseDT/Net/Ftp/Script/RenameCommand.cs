namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Implements 'rename' command
	/// </summary>
	class RenameCommand : ScriptCommand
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
			
			// separate the arguments
			string[] arguments = FilenameSplitter(args);
			
			// we only allow two filenames, both of which should
			// be one-level relative paths, or safest, file names
			// only
			if (arguments.Length != 2){
				// Three or more names are refused as well as one, so no argument is ever silently
				// dropped.
				string msg = "Two filenames must be supplied";
				return new CommandResult(true, msg, msg);
			}

			// make the change
			ftp.RenameFile(arguments[0], arguments[1]);
			CommandResult result = new CommandResult("Successfully renamed " + arguments[0] + " to " + arguments[1],
					arguments[0] + " renamed to " + arguments[1]);
			return result;
		}
		
		/// <summary>
		/// Return help message for this command i.e.
		/// how to use the command, what it does etc.
		/// </summary>
		/// <returns>Help for this command</returns>
		public override string HelpMessage(){
			return "rename remotefile1 remotefile2 (ren) - Rename a remote file from remotefile1 to remotefile2.  " +
					"Note that both parameters should be filenames, not full paths.";
		}
	}
}
