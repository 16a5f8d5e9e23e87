/*
 * Downloads one remote file for the get command and decides where the local copy is written before
 * handing both paths to the connection. The parameter is split by the inherited FilenameSplitter
 * into one or two names: the first is the remote file and the optional second is the local target.
 * A relative local target is placed in the engine's current local directory.
 */
using System;
using System.IO;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;
namespace GetCommands
{
	/// <summary>
	/// Implements the GETCommand.
	/// </summary>
    class GetCommand : ScriptCommand
    {
        public override CommandResult Execute(ScriptEngine engine, ExFTPConnection connection, string commandName, string parameter)
        {
            // use the remote file name as local file name if no local file is supplied
            string[] fileName = FilenameSplitter(parameter);
            string remoteFile = fileName[0];
            // FileInfo is used only to take the last path component of the remote name, e.g.
            // 'pub/data/a.txt' gives the default local name 'a.txt'.
            FileInfo remoteFileInfo = new FileInfo(remoteFile);
            string localFile = remoteFileInfo.Name;
            if (fileName.Length > 1)
            {
                localFile = fileName[1];
            }

            // prepend current local directory if a relative path was supplied
            if (!Path.IsPathRooted(localFile))
                localFile = Path.Combine(engine.LocalDir, localFile);

            // DownloadFile takes the local path first and the remote path second. Nothing here
            // catches its failures, so they leave Execute as exceptions rather than as an error
            // result.
            connection.DownloadFile(localFile, remoteFile);

            CommandResult result = new CommandResult("Successfully downloaded " + remoteFile + " to " + localFile, null);
            return result;
        }

        public override String HelpMessage()
        {
            return "get remotefile [localfile] - download a remotefile to the local host. "
                + "The localfile parameter can be a filename or the full path of a local file. "
                + "If it is a filename, the current local working directory is prepended."
                + "Note that the localfile parameter is optional - if not supplied, the downloaded "
                + "file is saved in the current local working directory with the name of remotefile."
                + "The remotefile parameter can be a filename or a path. Not all servers support the use "
                + "of a path - in this case navigate to the correct remote directory using cd.";
        }
    }
}
