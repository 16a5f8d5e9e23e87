using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Describes an error in an operation run as a task.
	/// </summary>
	public class FTPErrorEventArgs : FTPEventArgs
	{
		private Exception exception;
		private string syncMethodName;
		private object[] arguments;

		internal FTPErrorEventArgs(Exception exception, string syncMethodName, object[] arguments)
		{
			this.exception = exception;
			this.syncMethodName = syncMethodName;
			this.arguments = arguments;
		}

		/// <summary>
		/// The exception the operation threw.
		/// </summary>
		public Exception Exception
		{
			get { return exception; }
		}

		/// <summary>
		/// The name of the method that ran the operation.
		/// </summary>
		public string SyncMethodName
		{
			get { return syncMethodName; }
		}

		/// <summary>
		/// The arguments the method was called with.
		/// </summary>
		public object[] Arguments
		{
			get { return arguments; }
		}
	}
}
