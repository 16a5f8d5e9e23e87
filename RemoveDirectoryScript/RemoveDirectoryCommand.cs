/*
 * Deletes the remote directory named by the whole argument string and returns success messages.
 * Errors from the delete are not caught here, so a result is produced only after the delete
 * returns.
 */
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp;

namespace RemoveDirectoryScript
{
	/// <summary>
	/// Summary description for RemoveDirectoryCommand.
	/// </summary>
	/// <exclude/>
	class RemoveDirectoryCommand : ScriptCommand
	{

		public override CommandResult Execute(ScriptEngine se, ExFTPConnection conn, string command, string arguments)
		{
			conn.DeleteDirectory(arguments);

			return new CommandResult("Successfully removed directory " + arguments, arguments + " removed");
		}

		public override string HelpMessage() 
		{
			return 	"rmdir remotedir - delete the remotedir directory. It must be empty.";
		}

	}
}
