/*
 * Handles delete by passing the argument string directly to DeleteFile as the remote file name.
 * The success result is built only after that call returns without throwing.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class DeleteCommand : ScriptCommand
	{
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			ftp.DeleteFile(args);
			CommandResult res = new CommandResult("Successfully deleted file '" + args + "'", "Deleted " + args);
			return res;
		}
		
		public override System.String HelpMessage()
		{
			return "delete (del) - delete a remote file in the current remote working directory.";
		}
	}
}
