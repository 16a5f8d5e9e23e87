/*
 * Writes '# ' plus the argument text to the engine's record file when recording is active, and
 * otherwise reports that nothing is being recorded. It runs without a connection and is itself
 * excluded from recording.
 */
using System;
using System.IO;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class CommentCommand : ScriptCommand
	{		
		public CommentCommand() 
		{
			MustBeConnected = false;
		}

		/// <returns> false - we don't record comments!
		/// </returns>
		/// <seealso cref="ScriptCommand.Recordable">
		/// </seealso>
		public override System.Boolean Recordable
		{
			get
			{
				return false;
			}
			
		}
		
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, System.String command, System.String args)
		{
			System.String s = null;
			// When the write succeeds, s stays null, so both result strings are null. An
			// IOException is reported in the result rather than thrown.
			if (engine.Recording)
			{
				try
				{
					engine.WriteToRecordFile("# " + args);
				}
				catch (System.IO.IOException e)
				{
					s = "Failed to write comment: " + e.Message;
				}
			}
			else
			{
				s = "Commands are not being recorded - use 'record filename' to start";
			}
			return new CommandResult(s, s);
		}
		
		public override System.String HelpMessage()
		{
			return "comment - add a comment line to the commands being " + 
					"recorded to file (if they are being recorded).";
		}
	}
}
