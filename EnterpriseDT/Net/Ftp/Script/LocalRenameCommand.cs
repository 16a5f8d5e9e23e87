/*
 * Renames or moves a local file without needing a connection. Exactly two tokens are required,
 * each relative one is resolved under engine.LocalDir on its own, and FileInfo.MoveTo performs the
 * move.
 */
using System;
using System.IO;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class LocalRenameCommand : ScriptCommand
	{
		public LocalRenameCommand()
		{
			MustBeConnected = false;
		}

		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			System.String[] tokens = FilenameSplitter(args);
			if (tokens.Length != 2)
			{
				System.String msg = "Two filenames or paths must be supplied";
				return new CommandResult(true, msg, msg);
			}
			
			System.String localFile1 = tokens[0];
			System.String localFile2 = tokens[1];
			// Because each path is resolved separately, one can be absolute: 'a.txt' and
			// 'D:\b.txt' with LocalDir C:\tmp move C:\tmp\a.txt to D:\b.txt.
			if (!Path.IsPathRooted(localFile1)) localFile1 = Path.Combine(engine.LocalDir, localFile1);
			if (!Path.IsPathRooted(localFile2)) localFile2 = Path.Combine(engine.LocalDir, localFile2);

			FileInfo local1 = new FileInfo(localFile1);
			// MoveTo throws if the source is missing or the target already exists, and the
			// exception leaves Execute unhandled.
			local1.MoveTo(localFile2);
			return new CommandResult("Successfully renamed local file " + localFile1 + " to local file " + localFile2, 
					localFile1 + " renamed to " + localFile2);
		}
		
		public override System.String HelpMessage()
		{
			return "lrename localfile1 localfile2 (lren) - Rename a local file from localfile1 to localfile2.  Note that both " +
					"parameters can be paths.";
		}
	}
}
