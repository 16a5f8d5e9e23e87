namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Implements 'quote' command
	/// </summary>
	class QuoteCommand : ScriptCommand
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

			// The whole argument string is sent unchanged as the command, and only the reply text
			// is kept, whatever the reply code.
			string msg = ftp.InvokeFTPCommand(args, null).ReplyText;

			return new CommandResult(msg, msg);
		}
		
		/// <summary>
		/// Return help message for this command i.e.
		/// how to use the command, what it does etc.
		/// </summary>
		/// <returns>Help for this command</returns>
		public override string HelpMessage(){
			return "quote - run the supplied command on the server.";
		}
	}
}
