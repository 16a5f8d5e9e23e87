using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Describes the renaming of a remote file.
	/// </summary>
	public class FTPFileRenameEventArgs : FTPCancelableEventArgs
	{
		private string oldFilePath;
		private string newFilePath;

		internal FTPFileRenameEventArgs(string oldFilePath, string newFilePath,
			bool canBeCancelled, bool cancel, Exception ex)
			: base(canBeCancelled, cancel, ex)
		{
			this.oldFilePath = oldFilePath;
			this.newFilePath = newFilePath;
		}

		/// <summary>
		/// The file's path before renaming.
		/// </summary>
		public string OldFilePath
		{
			get { return oldFilePath; }
		}

		/// <summary>
		/// The file's path after renaming.
		/// </summary>
		public string NewFilePath
		{
			get { return newFilePath; }
		}
	}
}
