/*
 * Renames or moves a local file for the script shell without needing a server connection. The
 * parameter must split into exactly two names, source then destination. Each name is resolved
 * against the engine's local directory when it is relative, so both ends can sit in different
 * folders.
 */
using System;
using System.IO;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
namespace LocalRenameCommands
{
    /// <summary>
    /// Implements the LRENAMECommand.
    /// </summary>
    class LocalRenameCommand : ScriptCommand
    {
        public LocalRenameCommand()
        {
            this.MustBeConnected = false;
        }

        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName, string parameter)
        {
            String[] split = FilenameSplitter(parameter);
            if (split.Length != 2)
            {
                string message = "Two filenames or paths must be supplied";
                return new CommandResult(true, message, message);
            }
            string local1 = split[0];
            string local2 = split[1];
            if (!Path.IsPathRooted(local1))
                local1 = Path.Combine(engine.LocalDir, local1);
            if (!Path.IsPathRooted(local2))
                local2 = Path.Combine(engine.LocalDir, local2);

            FileInfo fi = new FileInfo(local1);
            // MoveTo throws if the source is missing or the destination already exists. Nothing
            // here catches that, so the exception leaves Execute.
            fi.MoveTo(local2);

            return new CommandResult("Successfully renamed local file " + local1 + " to local file " + local2,
                local1 + " renamed to " + local2);
        }


        public override String HelpMessage()
        {
            return "lrename localfile1 localfile2 (lren) - Rename a local file from "
             + "localfile1 to localfile2.  Note that both parameters can be paths.";
        }
    }
}
