/*
 * Collects the text of sent commands and received replies in one list, in arrival order.
 * LogCommand and LogReply have FTP message-handler signatures so they can be attached to
 * connection events, Logs returns a string-array copy, and ClearLogs empties the list.
 */
using System;
using System.Collections;

namespace EnterpriseDT.Net.Ftp.Script
{
    internal class CommandCollector
	{
		public CommandCollector()
		{
			InitBlock();
		}

		private void  InitBlock()
		{
			logs = new ArrayList(2);
		}


		virtual public System.String[] Logs
		{
			get
			{
				return (System.String[]) logs.ToArray(typeof(System.String));
			}
			
		}
		
		private System.Collections.ArrayList logs;
		
		public void  LogCommand(System.Object sender, FTPMessageEventArgs e)
		{
			logs.Add(e.Message);
		}
		
		public void  LogReply(System.Object sender, FTPMessageEventArgs e)
		{
			logs.Add(e.Message);
		}
		
		public void  ClearLogs()
		{
			logs.Clear();
		}
	}
}
