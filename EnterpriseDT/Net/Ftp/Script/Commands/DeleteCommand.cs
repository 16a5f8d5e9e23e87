using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> delete
	/// Command to delete a file on the remote machine. 
	/// </summary>
	internal class DeleteCommand : ScriptCommand
	{

		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// Failures propagate as exceptions; the success result is built only after the delete
			// returns.
			ftp.DeleteFile(arg);

			CommandResult res = new CommandResult("Successfully deleted file '" + arg + "'", "Deleted " + arg);

			return res;	
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "delete (del) - delete a remote file in the current remote working directory.";
		}
	}
}
