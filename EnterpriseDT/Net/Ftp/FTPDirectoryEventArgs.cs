using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Describes the creation, deletion or change of a remote directory.
	/// </summary>
	public class FTPDirectoryEventArgs : FTPCancelableEventArgs
	{
		private string oldDirectoryPath;
		private string newDirectoryPath;
		private DateTime creationTime;

		internal FTPDirectoryEventArgs(string oldDirectoryPath, string newDirectoryPath, DateTime creationTime,
			bool canBeCancelled, bool cancel, Exception ex)
			: base(canBeCancelled, cancel, ex)
		{
			this.oldDirectoryPath = oldDirectoryPath;
			this.newDirectoryPath = newDirectoryPath;
			this.creationTime = creationTime;
		}

		/// <summary>
		/// The directory before the operation (null when one was created).
		/// </summary>
		public string OldDirectoryPath
		{
			get { return oldDirectoryPath; }
		}

		/// <summary>
		/// The directory after the operation (null when one was deleted).
		/// </summary>
		public string NewDirectoryPath
		{
			get { return newDirectoryPath; }
		}

		/// <summary>
		/// When a created directory was made.
		/// </summary>
		public DateTime CreationTime
		{
			get { return creationTime; }
		}
	}
}
