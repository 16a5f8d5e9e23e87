/*
 * Toggles the engine's Debug flag. The message is picked from the old value before flipping, so if
 * Debug was true it reports 'Debugging off'.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class DebugCommand : ScriptCommand
	{
		public DebugCommand()
		{
			MustBeConnected = false;
		}
		
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			System.String s = engine.Debug?"Debugging off":"Debugging on";
			engine.Debug = !engine.Debug;
			return new CommandResult(s, s);
		}

		public override System.String HelpMessage()
		{
			return "debug - switch debugging on or off.";
		}
	}
}
