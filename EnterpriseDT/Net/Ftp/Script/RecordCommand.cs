using System;
using System.IO;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Implements scripted recording of commands. Not a UA general command,
	/// it's a custom one created especially for this component's own scripting
	/// </summary>
	class RecordCommand : ScriptCommand
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public RecordCommand() : base()
		{
			// calling support whether we are connected or not
			MustBeConnected = false;
		}
		
		/// <summary>
		/// Want to be recorded? (Not the obvious answer!)
		/// </summary>
		public override bool Recordable {
			// Returning false keeps 'record' and 'stop' out of the file being recorded.
			get { return false; }
		}
		
		/// <summary>
		/// Execute the command
		/// </summary>
		/// <param name="engine">Invoking script engine</param>
		/// <param name="ftp">current connection to the FTP server</param>
		/// <param name="command">command to execute</param>
		/// <param name="args">arguments to command</param>
		/// <returns>Result of the command</returns>
		public override EnterpriseDT.Net.Ftp.Script.CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string command, string args){
			
			string msg = null;
			
			// The trimmed argument is the file name; a null argument is passed on to
			// StartRecording as null.
			string recFile = (args != null) ? args.Trim() : null; 
			
			// Case-insensitive match against RECORD; any command that is neither RECORD nor STOP
			// leaves msg null.
			if (command.ToUpper() == RECORD.ToUpper()){
				try {
					// start
					engine.StartRecording(recFile);
					msg = "Started recording to " + recFile;
					
				} catch (IOException ex){
					// Only an IOException is turned into a message; other failures escape to the
					// caller.
					msg = "Failed to start recording to " + recFile + ": " + ex.Message;
				}
			} else if (command.ToUpper().Equals(STOP.ToUpper())){
				// stop
				if (engine.Recording){
					engine.StopRecording();
					// Read after StopRecording, so this depends on RecordFile staying set once
					// recording stops.
					msg = "Stopped recording to " + engine.RecordFile;
				} else
					msg = "Recording was not active";
			}		
						      				
			return new CommandResult(null, msg);
		}
		
		
		/// <summary>
		/// Return help message for this command i.e.
		/// how to use the command, what it does etc.
		/// </summary>
		/// <returns>Help for this command</returns>
		public override string HelpMessage(){
			return "record/stop - start recording commands to a supplied file until stop is called.";
		}
		
		internal static string RECORD = "record";
		internal static string STOP = "stop";
	}
}
