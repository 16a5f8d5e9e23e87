using System;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp.Script.Commands;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> echo
	/// Command to print the value of a script variable. 
	/// </summary>
	internal class EchoCommand : ScriptCommand
	{
		public EchoCommand()
		{
			// Reading a variable needs no connection.
			MustBeConnected = false;
		}


		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// variable name?
			string name = (arg ?? "").Trim();
			if (name.Length == 0 || name[0] != '$')
			{
				string msg = "Variable names must be preceded by '$'";
				return new CommandResult(msg, msg);
			}
			// The '$' is stripped before lookup, so "$user" looks up "user".
			name = name.Substring(1);

			ScriptVariable v = engine.GetVariable(name);

			// An unknown name is an error result, while a missing '$' is not.
			if (v == null)
			{
				string msg = "Unknown variable '" + name + "'";
				return new CommandResult(true, msg, msg);
			}
			else
				return new CommandResult(v.Value, v.Value);	
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "echo - print the value of the supplied variable name, which must be preceded by $, e.g. echo $user";
		}

	}

}
