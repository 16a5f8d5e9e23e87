/*
 * Collects the text of FTP control and data message events into one list, in the order they
 * arrive. Messages returns a new array copy, and ClearMessages empties the list.
 */
using System.Collections;

using EnterpriseDT.Net.Ftp;

namespace FtpMessageLogging
{
	/// <summary> 
	/// Listens for control and data messages, and 
	/// buffers them
	/// </summary>
	internal class FtpMessageLog
	{
		private ArrayList messages;

		public FtpMessageLog()
		{
			Initialize();
		}

		private void Initialize()
		{
			messages = new ArrayList(2);
		}

		virtual public string[] Messages
		{
			get
			{
				string[] mesg = (string[])messages.ToArray(typeof(string));
				return mesg;
			}
		}

		/// <summary>
		/// Both handlers append to the same list, so control and data messages are interleaved.
		/// </summary>
		public void OnControlMessage(object sender, FTPMessageEventArgs e)
		{
			messages.Add(e.Message);
		}
		

		public void OnDataMessage(object sender, FTPMessageEventArgs e)
		{
			messages.Add(e.Message);
		}
		
		public void ClearMessages()
		{
			messages.Clear();
		}
	}

}
