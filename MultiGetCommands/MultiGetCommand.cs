/*
 * Downloads every file in the current remote directory that matches the wildcard parameter into
 * the engine's local directory, using one connection call.
 */
using System;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
namespace MultiGetCommands
{
    /// <summary>
    /// Implements the MGETCommand.
    /// </summary>
    class MultiGetCommand : ScriptCommand
    {
        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName, string parameter)
        {
            try
            {
                connection.DownloadMultiple(engine.LocalDir, parameter);
                CommandResult result = new CommandResult("Successfully downloaded " + parameter + " + files into " + engine.LocalDir, "Successfully downloaded files");
                return result;
            }
            catch (FormatException e)
            {
                // A FormatException raised during the download is turned into an FTPException with
                // the same message. Other exceptions pass through unchanged.
                throw new FTPException(e.Message);
            }
        }


        public override String HelpMessage()
        {
            return "mget - Download multiple local files that match the wildcard in the current remote working directory "
                + "to the current local working directory. Wildcards "
                + "supported are '?' for a single matching character, and '*' for multiple matching characters.";
        }
    }
}
