using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> chmod
	/// Command to change the permissions on a remote file.
	/// </summary>
	internal class ChangeModeCommand : ScriptCommand
	{

		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// check protocol
			if(engine.Protocol != FileTransferProtocol.SFTP)
			{
				string message = "chmod only supported for SFTP";
				return new CommandResult(true, message, message, new ScriptException(message));
			}

			// split into mode and file args
			string[] args = FilenameSplitter(arg);

			((SecureFTPConnection)ftp).ChangeMode(args[0], args[1]);

			string msg = "Successfully changed permissions on file '" + args[1] + "'";
			CommandResult r = new CommandResult(msg, msg);

			return r;	
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "chmod - change the permissions on a remote file.";
		}
	}
}
