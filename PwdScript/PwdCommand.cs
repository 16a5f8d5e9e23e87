/*
 * Answers pwd by reading the connection's current server directory and returning it as the
 * result's second message, leaving the first message null.
 */
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp;

namespace PwdScript
{
	/// <summary>
	/// Summary description for PwdCommand.
	/// </summary>
	/// <exclude/>
	class PwdCommand : ScriptCommand
	{

		public override CommandResult Execute(ScriptEngine se, ExFTPConnection conn, string command, string arguments)
		{
			string sd = conn.ServerDirectory;

			return new CommandResult(null, sd);
		}

		public override string HelpMessage() 
		{
			return 	"pwd - print the current remote working directory.";
		}

	}
}
