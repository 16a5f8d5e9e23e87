/*
 * Uploads a local file for the put command, and adds to the existing remote file instead when
 * invoked as append. Execute resolves the local path against the script engine's local directory
 * and picks the remote name. It then calls the connection's upload and returns a success result;
 * upload errors are not caught here.
 */
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp;
using System.IO;

namespace PutScript
{
	/// <summary>
	/// Summary description for PutCommand.
	/// </summary>
	/// <exclude/>
	class PutCommand : ScriptCommand
	{
		

		public override CommandResult Execute(ScriptEngine se, ExFTPConnection conn, string command, string arguments)
		{
			string[] localRemote = FilenameSplitter(arguments);
			string localFile = localRemote[0];
			// A relative name is joined to the engine's local directory, so data.txt with LocalDir
			// C:\work becomes C:\work\data.txt; a rooted path is used unchanged.
			if (! Path.IsPathRooted(localFile))
				localFile = Path.Combine(se.LocalDir, localFile);

			// Taken from the file name part only, so the remote default never carries the local
			// directory prefix.
			string remoteFile = Path.GetFileName(localRemote[0]);
			// A second name from the splitter replaces the default remote name; any further names
			// are ignored.
			if(localRemote.Length > 1)
				remoteFile = localRemote[1];

			bool addF = false;
			// This is an exact, case-sensitive match, so only the lowercase command append sets
			// the upload's append flag.
			if(command == "append")
				addF = true;

			conn.UploadFile(localFile, remoteFile, addF);

			CommandResult cr = new CommandResult("Successfully uploaded " + localFile + " to " + remoteFile,"Successfully uploaded file");

			return cr;
		}

		public override string HelpMessage() 
		{
			return 	"put localfile [remotefile] - Upload a local file to the remote host. The localfile parameter can be a " + 
				"filename or the full path of a local file. If it is a filename, the current local working directory is prepended."+
				"The remotefile parameter should be a filename or a path. Not all servers support the use of a path - in this case " +
				"navigate to the correct remote directory using cd. If the remotefile parameter is not supplied, the local file name " +
				"will be used. ";

		}

	}
}
