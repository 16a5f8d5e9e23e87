using System;
using EnterpriseDT.Util;


namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Event arguments for event pairs.
	/// </summary>
	public class FTPSyncFileEventArgs : FTPEventArgs
	{
		private FTPSyncRules syncRules;
		private FTPFileSyncPair filePair;
		private FTPSyncFileAction action;	

		internal FTPSyncFileEventArgs (FTPSyncRules syncRules, FTPFileSyncPair pair, FTPSyncFileAction action) {
			this.syncRules = syncRules;
			this.filePair = pair;
			this.action = action;
		}
		/// <summary>
		/// The rules being applied in this synchronization.
		/// </summary>
		public FTPSyncRules SynchronizationRules { get { return syncRules; } }
		/// <summary>
		/// Whether the local file exists in the candidate pair.
		/// </summary>
		public bool LocalFileExists { get { return filePair.LocalFile != null; } }
		/// <summary>
		/// The local file in the candidate pair.
		/// </summary>
		public FTPFile LocalFile { get { return filePair.LocalFile; } }
		/// <summary>
		/// Whether the remote file exists in the candidate pair.
		/// </summary>
		public bool RemoteFileExists { get { return filePair.RemoteFile != null; } }
		/// <summary>
		/// The remote file in the candidate pair.
		/// </summary>
		public FTPFile RemoteFile { get { return filePair.RemoteFile; } }

		/// <summary>
		/// Handlers can change this to alter, or suppress, what is done with the pair.
		/// </summary>
		public FTPSyncFileAction Action {
			get { return action; }
			set { action = value; }
		}
	}
}
