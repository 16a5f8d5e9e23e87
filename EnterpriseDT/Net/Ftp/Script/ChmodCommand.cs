/*
 * Handles chmod for SFTP only; other protocols get a result carrying a ScriptException. The
 * arguments are split by the base-class FilenameSplitter, the first two tokens go to ChangeMode in
 * order, and the second is named in the message as the file.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class ChmodCommand : ScriptCommand
	{
		
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			if (engine.Protocol != FileTransferProtocol.SFTP)
			{
				System.String msg = "chmod only supported for SFTP";
				return new CommandResult(true, msg, msg, new ScriptException(msg));
			}
			
			System.String[] tokens = FilenameSplitter(args);
			((SecureFTPConnection) ftp).ChangeMode(tokens[0], tokens[1]);
			System.String s = "Successfully changed permissions on file '" + tokens[1] + "'";
			CommandResult result = new CommandResult(s, s);
			return result;
		}

		public override System.String HelpMessage()
		{
			return "chmod - change the permissions on a remote file.";
		}
	}
}
