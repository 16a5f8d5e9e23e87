using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> cd
	/// Command to change the working directory on the remote machine. 
	/// </summary>
	internal class ChangeDirectoryCommand : ScriptCommand
	{

		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// Setting the property changes directory on the server; failures surface as
			// exceptions, not as a result.
			ftp.ServerDirectory = arg;

			return new CommandResult("Successfully changed directory to '" + arg + "'", "cd successful");	
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "cd - change the current remote working directory to the supplied remotedir.";
		}

	}

}
