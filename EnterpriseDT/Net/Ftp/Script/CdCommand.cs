/*
 * Handles cd by assigning the argument string, as given, to the connection's ServerDirectory and
 * echoing it in the success message.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class CdCommand : ScriptCommand
	{
		
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			ftp.ServerDirectory = args;
			return new CommandResult("Successfully changed directory to '" + args + "'", "cd successful");
		}

		public override System.String HelpMessage()
		{
			return "cd - change the current remote working directory to the supplied remotedir.";
		}
	}
}
