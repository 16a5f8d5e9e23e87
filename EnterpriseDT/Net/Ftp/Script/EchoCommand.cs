/*
 * Prints a script variable, without needing a connection. The trimmed argument must start with
 * '$', the name after it is looked up with GetVariable, and its Value is returned in both result
 * strings.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class EchoCommand : ScriptCommand
	{		
		public EchoCommand() 
		{
			MustBeConnected = false;
		}
		
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			System.String name = args.Trim();
			if (name.Length == 0 || name[0] != '$')
			{
				System.String msg = "Variable names must be preceded by '$'";
				return new CommandResult(msg, msg);
			}
			
			// Strips the '$': for 'echo $user' the lookup key is 'user'.
			name = name.Substring(1);
			ScriptVariable var = engine.GetVariable(name);
			if (var == null)
			{
				System.String msg = "Unknown variable '" + name + "'";
				return new CommandResult(true, msg, msg);
			}
			
			return new CommandResult(var.Value, var.Value);
		}
		
		public override System.String HelpMessage()
		{
			return "echo - print the value of the supplied variable name, which must be preceded by $, e.g. echo $user";
		}
	}
}
