/*
 * Answers the help command from the engine's command map, a Hashtable of command names to
 * ScriptCommand objects. With no parameter it lists every key in the map. With a parameter it
 * lower-cases the name, looks it up and returns that command's own HelpMessage. An unknown name
 * returns an error followed by the full list, so the user still sees the valid names.
 */
using System;
using System.Text;
using System.Collections;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
namespace HelpCommands
{
    /// <summary>
    /// Implements the HelpCommand.
    /// </summary>
    class HelpCommand : ScriptCommand
    {
        public HelpCommand()
        {
            // Help has to work before any server is opened, so it is marked as not needing a
            // connection.
            this.MustBeConnected = false;
        }

        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName, string parameter)
        {
            Hashtable commandMap = engine.CommandMap;
            StringBuilder sb = new StringBuilder();

            string error = null;

            // display commands and help message if no command supplied
            if (parameter == null || parameter.Length == 0)
            {
                sb.Append(GetCommandList(commandMap));
            }
            else
            {
                // look for command
                ScriptCommand scriptCommand = (ScriptCommand)commandMap[parameter.ToLower()];
                if (scriptCommand != null)
                {
                    // display help message for command
                    sb.Append(scriptCommand.HelpMessage());
                }
                else
                {
                    // display unknown command
                    error = "Unknown command '" + parameter + "'";
                    // The unknown-name text is used twice: as the error value of the result and as
                    // the first line of the output, ahead of the command list.
                    sb.Append(error).Append("\n\r");
                    sb.Append(GetCommandList(commandMap));
                }
            }

            // error is non-null only on the unknown-command path, so a successful lookup or a
            // plain listing yields a result with no error text.
            return new CommandResult(error, sb.ToString());
        }


        public override String HelpMessage()
        {
            return "help - print a general help message listing commands, or a specific "
                + "message if a command name is supplied, e.g. help echo";
        }


        private String GetCommandList(Hashtable commandMap)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Supported commands are ");

            // MoveNext is called before the separator is written, so a comma goes in only when
            // another key follows and there is no trailing comma. Hashtable order is unspecified,
            // so the listing order can vary. An empty map gives 'Supported commands are .'
            // followed by the hint.
            IDictionaryEnumerator e = commandMap.GetEnumerator();
            bool hasNext = e.MoveNext();
            while(hasNext)
            {
                String keyCurrent = (String)e.Key;
                sb.Append(keyCurrent);
                hasNext = e.MoveNext();
                if (hasNext)
                    sb.Append(",");
            }

            sb.Append(".\n\rFor detailed help on each command type 'help command'.");
            return sb.ToString();
        }
    }
}
