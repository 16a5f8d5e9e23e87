/*
 * Handles both record and stop, matching the command name without regard to case, and starts or
 * stops the engine's command recording. It runs without a connection and is itself never written
 * into a recording.
 */
using System;
using System.IO;
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp;

namespace RecordScript
{
		/// <summary>
		/// Summary description for RecordCommand.
		/// </summary>
		/// <exclude/>
		class RecordCommand : ScriptCommand
	{
		internal static string RecordKeyword = "record";
		internal static string StopKeyword = "stop";

		public RecordCommand() : base()
		{
			MustBeConnected = false;
		}

		public override bool Recordable
		{
			get
			{
				return false;
			}
		}

		public override CommandResult Execute(ScriptEngine se, ExFTPConnection conn, string command, string arguments)
		{
			string msg = null;
			// Trimming keeps surrounding spaces out of the file path, and a null argument stays
			// null.
			string fp = arguments != null ? arguments.Trim() : null;
			if(command.ToUpper() == RecordKeyword.ToUpper())
			{
				try
				{
					se.StartRecording(fp);
					msg = "Started recording to " + fp;
				}
				catch(IOException ioe)
				{
					// Only an IOException becomes a failure message; any other exception from
					// StartRecording propagates.
					msg = "Failed to start recording to " + fp + ": " + ioe.Message;
				}
			}
			else if(command.ToUpper().Equals(StopKeyword.ToUpper()))
			{
				// When nothing is being recorded, stop only reports that, so repeating it changes
				// nothing.
				if(se.Recording)
				{
					se.StopRecording();
					msg = "Stopped recording to " + se.RecordFile;
				}
				else
					msg = "Recording was not active";
			}

			// A command that matches neither keyword returns a null message.
			return new CommandResult(null,msg);
		}

		public override string HelpMessage() 
		{
			return 	"record/stop - start recording commands to a supplied file until stop is called.";
		}

	}
}
