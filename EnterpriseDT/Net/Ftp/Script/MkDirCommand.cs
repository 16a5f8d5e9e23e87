/*
 * Creates a remote directory named by the argument, then builds the reported path by appending it
 * to ServerDirectory with a single '/' between. For example, '/home' plus 'x' gives '/home/x', and
 * '/' plus 'x' gives '/x'.
 */
using System;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class MkDirCommand : ScriptCommand
	{
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			ftp.CreateDirectory(args);
			System.Text.StringBuilder s = new System.Text.StringBuilder(ftp.ServerDirectory);
			if (!s.ToString().EndsWith("/")) s.Append("/");
			s.Append(args);
			return new CommandResult("Successfully created directory '" + s.ToString() + "'", s.ToString() + " succesfully created");	
		}
		public override System.String HelpMessage()
		{
			return "mkdir - create the remotedir directory.";
		}
	}
}
