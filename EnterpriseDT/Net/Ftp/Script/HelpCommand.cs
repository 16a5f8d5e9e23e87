/*
 * Builds help text from the engine's CommandMap and runs without a connection. With no argument it
 * lists every registered command name; with one it looks up that command in lowercase and returns
 * its HelpMessage. An unknown name gives an error line followed by the full list.
 */
using System;
using System.Collections;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class HelpCommand : ScriptCommand
	{		
		public HelpCommand()
		{
			MustBeConnected = false;
		}
		
		/// <summary> Prints a list of all commands that can be executed.</summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			System.Collections.Hashtable commands = engine.CommandMap;
			System.Text.StringBuilder help = new System.Text.StringBuilder();
			System.String serverMessage = null;
			if (args == null || args.Length == 0)
			{
				help.Append(GetCommandList(commands));
			}
			else
			{
				// The lookup key is args.ToLower(), so 'help ECHO' matches an 'echo' key.
				ScriptCommand scommand = (ScriptCommand) commands[args.ToLower()];
				if (scommand != null)
				{
					help.Append(scommand.HelpMessage());
				}
				else
				{
					serverMessage = "Unknown command '" + args + "'";
					help.Append(serverMessage).Append("\n\r");
					help.Append(GetCommandList(commands));
				}
			}
			// serverMessage is null unless the command was unknown.
			return new CommandResult(serverMessage, help.ToString());
		}
		
		public override System.String HelpMessage()
		{
			return "help - print a general help message listing commands, or a specific " + 
					"message if a command name is supplied, e.g. help echo";
		}
		
		private System.String GetCommandList(System.Collections.Hashtable commands)
		{
			System.Text.StringBuilder commandList = new System.Text.StringBuilder();
			commandList.Append("Supported commands are ");
			// Names come out in Hashtable enumeration order, which is not sorted. A comma is added
			// only when another key follows, so three commands give 'a,b,c'.
			System.Collections.IDictionaryEnumerator etr = commands.GetEnumerator();
			bool more = etr.MoveNext();
			while (more)
			{
				System.String commandName = (System.String) etr.Key;
				commandList.Append(commandName);
				more = etr.MoveNext();
				if (more)
					commandList.Append(",");
			}
			commandList.Append(".\n\rFor detailed help on each command type 'help command'.");
			return commandList.ToString();
		}
	}
}
