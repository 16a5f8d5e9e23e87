/*
 * Deletes a local file without needing a connection. Exactly one token is required, and a relative
 * name is resolved under engine.LocalDir.
 */
using System;
using System.IO;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class LocalDeleteCommand : ScriptCommand
	{
		private static char[] TRIM_CHARS = new char[] { '\'', '"' };
		
		public LocalDeleteCommand()
		{
			MustBeConnected = false;
		}

		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			System.String[] tokens = FilenameSplitter(args);
			if (tokens.Length != 1)
			{
				System.String msg = "A single filename or paths must be supplied";
				return new CommandResult(true, msg, msg);
			}

			System.String localFile = tokens[0];
			if (!Path.IsPathRooted(localFile))
				localFile = Path.Combine(engine.LocalDir, localFile);

			FileInfo local = new FileInfo(localFile);
			// FileInfo.Delete does nothing when the file is absent, so a missing file still
			// reports success.
			local.Delete();
			return new CommandResult("Successfully deleted local file " + localFile, localFile + " deleted");
		}
		
		public override System.String HelpMessage()
		{
			return "ldelete localfile (ldel) - Delete a local file. Parameter can be a path.";
		}
	}
}
