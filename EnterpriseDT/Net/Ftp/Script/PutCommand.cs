using System.IO;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Implements 'put' command
	/// </summary>
	class PutCommand : ScriptCommand
	{
		/// <summary>
		/// Execute the command
		/// </summary>
		/// <param name="engine">Invoking script engine</param>
		/// <param name="ftp">current connection to the FTP server</param>
		/// <param name="command">command to execute</param>
		/// <param name="args">arguments to command</param>
		/// <returns>command result</returns>
		public override EnterpriseDT.Net.Ftp.Script.CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string command, string args){
			
			// separate the arguments
			string[] arguments = FilenameSplitter(args);
			
			// first argument is local filename - we must prepend the local 
			// directory if it's not specified
			string localFileName = arguments[0];
			// A rooted path is used as given; anything else is resolved against the engine's local
			// directory, not the process working directory.
			if (!Path.IsPathRooted(localFileName))
				localFileName = Path.Combine(engine.LocalDir, localFileName);
			
			// second argument is remote filename
			string remoteFileName = Path.GetFileName(arguments[0]);
			// Any arguments after the second are ignored.
			if (arguments.Length > 1)
				remoteFileName = arguments[1];
			
			// append only for the 'append' command
			bool doAppend = false;
			// The comparison is exact and case-sensitive; 'put' and every other alias overwrite.
			if (command == "append")
				doAppend = true;
				
			// upload the file
			ftp.UploadFile(localFileName, remoteFileName, doAppend);
			CommandResult result = new CommandResult("Successfully uploaded " + localFileName + " to " + remoteFileName,
					"Successfully uploaded file");
			return result;
		}
		
		/// <summary>
		/// Return help message for this command i.e.
		/// how to use the command, what it does etc.
		/// </summary>
		/// <returns>Help for this command</returns>
		public override string HelpMessage(){
			return "put localfile [remotefile] - Upload a local file to the remote host. " + 
				"The localfile parameter can be a filename or the full path of a local file. " +
				"If it is a filename, the current local working directory is prepended." +
				"The remotefile parameter " +
				"should be a filename or a path. Not all servers support the use of a path - " +
				"in this case navigate to the correct remote directory using cd. " +
				"If the remotefile parameter is not supplied, the local file name will be " +
				"used. ";
		}
	}
}
