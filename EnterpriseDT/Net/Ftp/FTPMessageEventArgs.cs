using System.Net.Sockets;
using EnterpriseDT.Util.Debug;

using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Argument object passed to FTPMessageListener objects when
	/// server message is received.
	/// </summary>
	public class FTPMessageEventArgs : FTPEventArgs
	{
		/// <summary>
		/// The constructor sets only the message, so TaskID and ConnectionInstanceNumber keep the
		/// base default of -1 unless they are assigned afterwards.
		/// </summary>
		private string _message;

		/// <summary>
		/// Creates a new FTPMessageEventArgs object.
		/// </summary>
		/// <param name="message">the server message</param>
		public FTPMessageEventArgs(string message)
		{
			this._message = message;
		}

		/// <summary>
		/// Returns the server message associated with the event.
		/// </summary>
		/// <returns>the server message associated with the event</returns>
		public string Message
		{
			get
			{
				return _message;
			}
		}	    
	}
}
