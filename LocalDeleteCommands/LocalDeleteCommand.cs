/*
 * Deletes a single file on the local machine for the script shell and needs no server connection.
 * Relative names are resolved against the engine's local directory.
 */
using System;
using System.IO;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
namespace LocalDeleteCommands
{
    /// <summary>
    /// Implements the LDELETECommand.
    /// </summary>
    class LocalDeleteCommand : ScriptCommand
    {
        private static char[] QUOTES = { '\'', '\"' };

        public LocalDeleteCommand()
        {
            this.MustBeConnected = false;
        }

        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName, string parameter)
        {
            String[] delete = FilenameSplitter(parameter);
            // Anything other than exactly one name, including an empty parameter, returns an error
            // result and deletes nothing.
            if (delete.Length != 1)
            {
                string message = "A single filename or paths must be supplied";
                return new CommandResult(true, message, message);
            }
            string file = delete[0];
            if (!Path.IsPathRooted(file))
                file = Path.Combine(engine.LocalDir, file);

            FileInfo fi = new FileInfo(file);
            // FileInfo.Delete does not throw when the file is absent, so a missing file still
            // reports success.
            fi.Delete();

            return new CommandResult("Successfully deleted local file " + file, file + " deleted");
        }


        public override String HelpMessage()
        {
            return "ldelete localfile (ldel) - Delete a local file. Parameter can be a path.";
        }
    }
}
