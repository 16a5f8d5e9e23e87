using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Method, arguments and exception are read from the task on each access, so Exception shows
	/// the task's state when it is read. TaskID is copied once, at construction.
	/// </summary>
	public class FTPTaskEventArgs : FTPEventArgs
	{
		private FTPTask _task;

		internal FTPTaskEventArgs(FTPTask task) : base()
		{
			_task = task;
			TaskID = task.TaskID;
		}

		/// <summary>
		/// Method identifier
		/// </summary>
		public MethodIdentifier MethodIdentifier
		{
			get { return _task.MethodIdentifier; }
		}

		/// <summary>
		/// Get the arguments of the method that was called by the task.
		/// </summary>
		public object[] MethodsArguments
		{
			get { return _task.Arguments; }
		}

		/// <summary>
		/// Get the exception.
		/// </summary>
		public Exception Exception
		{
			get { return _task.GetException(); }
		}
	}
}
