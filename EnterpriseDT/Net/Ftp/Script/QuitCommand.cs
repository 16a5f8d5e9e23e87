using System;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// Implements 'quit' (aka 'bye', 'close', 'exit') command
	/// </summary>
	class QuitCommand : ScriptCommand
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public QuitCommand() : base(){
			// 'quit'/'bye'/'exit' works even if the user isn't connected - in this
			// case it quits the session
			MustBeConnected = false;
		}
			
		/// <summary>
		/// Execute the command
		/// </summary>
		/// <param name="engine">Invoking script engine</param>
		/// <param name="ftp">current connection to the FTP server</param>
		/// <param name="command">command to execute</param>
		/// <param name="args">arguments to command</param>
		/// <returns>CommandResult The result of executing the command</returns>
		public override EnterpriseDT.Net.Ftp.Script.CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string command, string args){
	
			// A null connection is handled like an unconnected one, which is why MustBeConnected
			// can be false.
			if ((ftp != null) && ftp.IsConnected){
				try{
					// if connected, then close nicely
					ftp.Close();	
					return new CommandResult("Successfully closed connection", "Closed connection");
				}
				catch (Exception){
					// ignore - must be a dropped connection so force close
					ftp.Close(true);
					// Reached when the orderly close throws; the forced close still leaves the
					// shell running.
					return new CommandResult("Closed connection", "Closed connection");
				}
			}
			
			// not connected, so force quit, if possible
			CommandResult result = new CommandResult("Closing session", "Closing session");
			// Only an unconnected quit ends the session; a connected quit just closes the
			// connection.
			result.ForceShellExit = true;
			return result;
		}
		
		/// <summary>
		/// Return help message for this command i.e.
		/// how to use the command, what it does etc.
		/// </summary>
		/// <returns>Help for this command</returns>
		public override string HelpMessage(){
			return "quit (bye,close,exit) - close the current connection, or if unconnected quit the session.";
		}
	}
}
