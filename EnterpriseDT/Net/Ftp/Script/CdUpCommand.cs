/*
 * Handles cdup by calling ChangeWorkingDirectoryUp. The fixed success result is built only after
 * that call returns, so failures surface as exceptions.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class CdUpCommand : ScriptCommand
	{

		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			ftp.ChangeWorkingDirectoryUp();
			return new CommandResult("cdup successful", "cdup successful");
		}

		public override System.String HelpMessage()
		{
			return "cdup - change the current remote working directory to the parent directory.";
		}
	}
}
