/*
 * Sends the whole argument string to the server as a raw command and returns the server's reply
 * text as both result messages. Any exception from the command reaches the caller.
 */
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp;

namespace QuoteScript
{
	/// <summary>
	/// Summary description for QuoteCommand.
	/// </summary>
	/// <exclude/>
	class QuoteCommand : ScriptCommand
	{

		public override CommandResult Execute(ScriptEngine se, ExFTPConnection conn, string command, string arguments)
		{
			string reply = conn.InvokeFTPCommand(arguments, null).ReplyText;
			return new CommandResult(reply,reply);
		}

		public override string HelpMessage() 
		{
			return 	"quote - run the supplied command on the server.";
		}

	}
}
