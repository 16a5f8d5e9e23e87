/*
 * Deletes remote files matching a wildcard through DeleteMultipleFiles. An empty argument is
 * refused before any server call, and a FormatException from the call is rethrown as an
 * FTPException with the same message.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class MDeleteCommand : ScriptCommand
	{
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			if (args.Length == 0)
			{
				System.String msg = "mdelete requires a wildcard argument";
				return new CommandResult(true, msg, msg);
			}
			
			try
			{
				ftp.DeleteMultipleFiles(args);
				CommandResult res = new CommandResult("Successfully deleted files", "Successfully deleted files");
				return res;
			}
			catch (System.FormatException e)
			{
				throw new FTPException(e.Message);
			}
		}
		
		public override System.String HelpMessage()
		{
			return "mdelete (mdel) - delete multiple remote files that match the wildcard in the current " + 
					"remote working directory. " +
					"Wildcards supported are '?' for a single matching character, and " +
					"'*' for multiple matching characters.";
		}
	}
}
