/*
 * Lists the remote directory via GetFiles and joins the entries with newlines. 'dir' always asks
 * for a detailed listing; 'ls' does so only for -l or -al, which are then dropped so they are not
 * sent as a path.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class DirCommand : ScriptCommand
	{		
		/// <summary> Get the list of files in the current remote directory</summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			System.String fn = args;
			System.Boolean detailed = false;
			if (command == "dir")
				detailed = true;
			else if (command == "ls" && args != null && 
					(args.Equals("-l") || args.Equals("-al")))
			{
				// strip the arg, v. awkward
				detailed = true;
				fn = "";
			}
			
			System.String[] files = ftp.GetFiles(fn, detailed);
			
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int i = 0; i < files.Length; i++)
			{
				sb.Append(files[i]);
				// The separator goes only between entries: three entries yield a\nb\nc, and an
				// empty array yields an empty string.
				if ((i + 1) < files.Length)
					sb.Append("\n");
			}
			return new CommandResult("Successfully listed directory '" + fn + "'", sb.ToString());
		}

		public override System.String HelpMessage()
		{
			return "dir - print a detailed listing of the current remote directory.";
		}
	}
}
