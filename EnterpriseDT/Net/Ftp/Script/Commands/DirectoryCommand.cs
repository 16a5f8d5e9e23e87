/*
 * Lists a remote directory for the script engine. It picks a detailed or plain listing from the
 * command name and argument, then joins the returned lines with newlines, with none after the
 * last, so an empty listing gives empty output.
 */
using System.Text;

using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> dir
	/// Command to display directory listing. e.g. dir, ls
	/// </summary>
	internal class DirectoryCommand : ScriptCommand
	{

		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			string path = arg;
			bool details = false;

			// 'dir' always lists in detail, using arg as the path. 'ls -l' or 'ls -al' lists the
			// current directory in detail, because the flag is not a path. Any other 'ls' argument
			// is used as the path.
			if (commandName == "dir")
				details = true;
			else if (commandName == "ls" && arg != null && (arg == "-l" || arg == "-al"))
			{
				details = true;
				path = "";
			}

			string[] listing = ftp.GetFiles(path, details);

			StringBuilder sb = new StringBuilder();
			for(int i=0; i<listing.Length; i++)
			{
				sb.Append(listing[i]);
				if (i+1 < listing.Length)
					sb.Append("\n");				
			}

			return new CommandResult("Successfully listed directory '" + path + "'", sb.ToString());	
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "dir - print a detailed listing of the current remote directory.";
		}

	}
}
