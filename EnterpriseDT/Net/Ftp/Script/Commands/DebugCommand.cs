using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> debug
	/// Command to toggle debugging in the script engine
	/// </summary>
	internal class DebugCommand : ScriptCommand
	{
		public DebugCommand()
		{
			MustBeConnected = false;
		}

		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// The message is chosen from the old state, so it describes the state after the
			// toggle.
			string msg = (engine.Debug ? "Debugging off" : "Debugging on");
			engine.Debug = !engine.Debug;
			return new CommandResult(msg, msg);
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "debug - switch debugging on or off.";
		}
	}

}
