using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> cdup
	/// Command to change the working directory to the parent directory. 
	/// </summary>
	internal class ChangeDirectoryUpCommand : ScriptCommand
	{

		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// Errors from the server propagate as exceptions rather than an error result.
			ftp.ChangeWorkingDirectoryUp();

			return new CommandResult("cdup successful", "cdup successful");	
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "cdup - change the current remote working directory to the parent directory.";
		}

	}

}
