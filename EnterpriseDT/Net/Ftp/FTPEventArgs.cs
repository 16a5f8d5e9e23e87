/*
 * Base event data for FTP events. It carries a task ID and a connection instance number, both
 * defaulting to -1, and a flag saying whether the event runs on the GUI thread.
 */
using System;

namespace EnterpriseDT.Net.Ftp
{
	public class FTPEventArgs : EventArgs
	{
		private int _taskID = -1;
		private int _connInstance = -1;
		private bool _isGuiThread = false;

		/// <summary>
		/// Task
		/// </summary>
		public int TaskID
		{
			get
			{
				return _taskID;
			}
			set
			{
				_taskID = value;
			}
		}

		public int ConnectionInstanceNumber
		{
			get
			{
				return _connInstance;
			}
			set
			{
				_connInstance = value;
			}
		}

		/// <summary>
		/// Is gui thread
		/// </summary>
		public bool IsGuiThread
		{
			get
			{
				return _isGuiThread;
			}
			set
			{
				_isGuiThread = value;
			}
		}
	}
}
