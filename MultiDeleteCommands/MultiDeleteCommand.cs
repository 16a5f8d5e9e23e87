/*
 * Deletes every file in the current remote directory that matches a wildcard argument, using a
 * single connection call.
 */
using System;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
namespace MultiDeleteCommands
{
    /// <summary>
    /// Implements the MDELETECommand.
    /// </summary>
    class MultiDeleteCommand : ScriptCommand
    {
        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName, string parameter)
        {
            // An empty argument is refused with an error result, so nothing is deleted without a
            // pattern.
            if (parameter.Length == 0)
            {
                string message = "mdelete requires a wildcard argument";
                return new CommandResult(true, message, message);
            }

            try
            {
                connection.DeleteMultipleFiles(parameter);
                CommandResult result = new CommandResult("Successfully deleted files", "Successfully deleted files");
                return result;
            }
            catch (FormatException e)
            {
                // A FormatException from the bulk delete is rethrown as an FTPException carrying
                // the same message, so it surfaces as an FTP failure.
                throw new FTPException(e.Message);
            }
        }


        public override String HelpMessage()
        {
            return "mdelete (mdel) - delete multiple remote files that match the wildcard in the current "
                + "remote working directory.  Wildcards supported are '?' for a single matching character, "
                + "and '*' for multiple matching characters.";
        }
    }
}
