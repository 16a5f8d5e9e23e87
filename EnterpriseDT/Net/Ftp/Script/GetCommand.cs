/*
 * Handles get: downloads a remote file to a local path. The arguments are split by
 * FilenameSplitter; the first token is the remote name, and the local name is the optional second
 * token or else the last component of the remote path.
 */
using System;
using System.IO;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class GetCommand : ScriptCommand
	{
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			System.String[] tokens = FilenameSplitter(args);
            System.String remoteFilename = tokens[0];
            // FileInfo is used only to take the file-name part of the remote path, parsed with
            // local path rules; for example, 'dir/a.txt' gives 'a.txt'.
            FileInfo remote = new FileInfo(remoteFilename);
            System.String name = remote.Name;
			
			if (tokens.Length > 1)
			{
				name = tokens[1];
			}

			// Relative local names are placed under engine.LocalDir, so LocalDir C:\tmp with
			// 'a.txt' gives C:\tmp\a.txt; rooted paths are used as given.
			if (!Path.IsPathRooted(name))
				name = Path.Combine(engine.LocalDir, name);
			
			ftp.DownloadFile(name, remoteFilename);
			CommandResult result = new CommandResult("Successfully downloaded " + remoteFilename + " to " + name, null);
			return result;
		}
		
		public override System.String HelpMessage()
		{
            return "get remotefile [localfile] - download a remotefile to the local host. The " +
                    "localfile parameter can be a filename or the full path of a local file. If " +
                    "it is a filename, the current local working directory is prepended." +
                    "Note that the localfile parameter is optional - if not supplied, the " +
                    "downloaded file is saved in the current local working directory with the " +
                    "name of remotefile." +
                    "The remotefile parameter can be a filename or a path. Not all servers " +
                    "support the use of a path - in this case navigate to the correct remote " +
                    "directory using cd.";
		}
	}
}
