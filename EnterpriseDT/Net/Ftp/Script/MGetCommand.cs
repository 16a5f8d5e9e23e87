/*
 * Downloads remote files matching the wildcard argument into engine.LocalDir through
 * DownloadMultiple. A FormatException is rethrown as an FTPException with the same message, while
 * other exceptions pass through unchanged.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class MGetCommand : ScriptCommand
	{
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			try
			{
				ftp.DownloadMultiple(engine.LocalDir, args);
				CommandResult result = new CommandResult("Successfully downloaded " + args + " + files into " + engine.LocalDir, "Successfully downloaded files");
				return result;
			}
			catch (System.FormatException e)
			{
				throw new FTPException(e.Message);
			}
		}

		public override System.String HelpMessage()
		{
			return "mget - Download multiple local files that match the wildcard in the " + 
					"current remote working directory to the current local working directory. " +
					"Wildcards supported are '?' for a single matching character, and " +
					"'*' for multiple matching characters.";
		}
	}
}
