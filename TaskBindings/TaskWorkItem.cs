/*
 * Pairs a task with the connection chosen to run it, and exposes both through getters.
 */
using EnterpriseDT.Net.Ftp;

namespace TaskBindings
{
	internal class TaskWorkItem
	{
		private FTPTask _task;
		private ExFTPConnection _connection;

		public TaskWorkItem(FTPTask task, ExFTPConnection connection)
		{
			_task = task;
			_connection = connection;
		}

		public FTPTask GetTask()
		{
			return _task;
		}

		public ExFTPConnection GetConnection()
		{
			return _connection;
		}
	}
}
