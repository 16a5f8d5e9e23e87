/*
 * Handles quit and its aliases. With an open connection it closes that connection and keeps the
 * shell running; otherwise it asks the shell to exit.
 */
using System;
using EnterpriseDT.Net.Ftp.Script;
using EnterpriseDT.Net.Ftp;

namespace QuitScript
{
	/// <summary>
	/// Summary description for QuitCommand.
	/// </summary>
	/// <exclude/>
	class QuitCommand : ScriptCommand
	{
		public QuitCommand() : base()
		{
			MustBeConnected = false; // we can close no matter what
		}


		public override CommandResult Execute(ScriptEngine se, ExFTPConnection conn, string command, string arguments)
		{
			if(conn != null && conn.IsConnected){
				try{
					conn.Close();
					return new CommandResult("Successfully closed connection","Closed connection");
				}catch(Exception){
					// If a normal close throws, Close is called again with true so the connection
					// still ends up closed, and a closed result is returned.
					conn.Close(true);
					return new CommandResult("Closed connection","Closed connection");
				}	
			}else{
				CommandResult cr = new CommandResult("Closing session","Closing session");
				// This is reached only when no connection is open, and this flag is what ends the
				// session.
				cr.ForceShellExit = true;
				return cr;
			}
		}

		public override string HelpMessage() 
		{
			return 	"quit (bye,close,exit) - close the current connection, or if unconnected quit the session.";
		}

	}
}
