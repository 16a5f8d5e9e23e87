using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Script;

namespace EnterpriseDT.Net.Ftp.Script.Commands
{
	/// <summary> comment
	/// Command to add a comment line to the script file if it is being recorded.
	///
	/// This command does not cause a connection to be opened. 
	/// </summary>
	internal class CommentCommand : ScriptCommand
	{
		public CommentCommand()
		{
			// Comments may be recorded before a connection exists.
			MustBeConnected = false;
		}

		/// <summary>Do not record this command</summary>
		/// <returns>false because this method should not be recorded</returns>
		public override bool Recordable
		{
			get
			{
				return false;
			}

		}


		/// <summary>Execute the command. </summary>
		public override CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string commandName, string arg)
		{
			// A null error means success; both messages stay null when the comment is written.
			string err = null;
			if (engine.Recording)
			{
				try
				{
					// The "# " prefix marks the line as a comment when the recorded script is
					// replayed.
					engine.WriteToRecordFile("# " + arg);
				}
				catch (System.IO.IOException e)
				{
					err = "Failed to write comment: " + e.Message;
				}
			}
			else
				err = "Commands are not being recorded - use 'record filename' to start";

			return new CommandResult(err, err);
		}


		/// <summary>
		/// Return the help message
		/// </summary>
		public override string HelpMessage()
		{
			return "comment - add a comment line to the commands being recorded to file (if they are being recorded).";
		}

	}
}
