/*
 * Creates a remote directory, then reports its path by joining the server's current directory and
 * the parameter with exactly one '/' between them.
 */
using System;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
using System.Text;
namespace MakeDirectoryCommands
{
    /// <summary>
    /// Implements the MKDIRCommand.
    /// </summary>
    class MakeDirectoryCommand : ScriptCommand
    {
        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName, string parameter)
        {
            connection.CreateDirectory(parameter);
            // For example, current directory '/home' and parameter 'logs' give '/home/logs', and
            // current directory '/' gives '/logs'. The parameter is appended exactly as given.
            StringBuilder serverDir = new StringBuilder(connection.ServerDirectory);
            if (!serverDir.ToString().EndsWith("/"))
                serverDir.Append("/");
            serverDir.Append(parameter);

            return new CommandResult("Successfully created directory '" + serverDir.ToString() + "'", serverDir.ToString() + " succesfully created");
        }


        public override String HelpMessage()
        {
            return "mkdir - create the remotedir directory.";
        }


    }
}
