/*
 * Uploads every file in the engine's local directory that matches the wildcard parameter to the
 * current remote directory, using one connection call. Unlike the multi-get and multi-delete
 * commands, it converts no exceptions, so any failure from UploadMultiple leaves Execute as
 * thrown.
 */
using System;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
namespace MultiPutCommands
{
    /// <summary>
    /// Implements the MPUTCommand.
    /// </summary>
    class MultiPutCommand : ScriptCommand
    {
        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName, string parameter)
        {
            connection.UploadMultiple(engine.LocalDir, parameter);
            CommandResult result = new CommandResult("Successfully uploaded " + parameter + " + files into the current remote dir", "Successfully uploaded files");
            return result;
        }

        public override String HelpMessage()
        {
            return "mput - Upload multiple local files that match the wildcard in the current local working directory "
                + "to the current remote working directory. Wildcards "
                + "supported are '?' for a single matching character, and '*' for multiple matching characters.";
        }
    }
}
