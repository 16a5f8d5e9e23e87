/*
 * Uploads files from engine.LocalDir matching the wildcard argument to the current remote
 * directory through UploadMultiple. Unlike mget, no FormatException is translated, so exceptions
 * from the call pass through as thrown.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class MPutCommand : ScriptCommand
	{		
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			ftp.UploadMultiple(engine.LocalDir, args);
			CommandResult result = new CommandResult("Successfully uploaded " + args + " + files into the current remote dir", "Successfully uploaded files");
			return result;
		}
		
		public override System.String HelpMessage()
		{
			return "mput - Upload multiple local files that match the wildcard in the current local working directory to the current remote working directory. " + 
					"Wildcards supported are '?' for a single matching character, and " +
					"'*' for multiple matching characters.";
		}
	}
}
