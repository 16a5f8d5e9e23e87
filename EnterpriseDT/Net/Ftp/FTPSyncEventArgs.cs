/*
 * Carries the local and remote directories of a synchronization step to event handlers, with
 * cancel state and any exception kept by the base class. The string constructor wraps each path in
 * an FTPFile with zero size and DateTime.MinValue, then chains to the FTPFile constructor and
 * stores the results, which that constructor alone leaves null.
 */
using System;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Event arguments for Synchronization events.
	/// </summary>
	public class FTPSyncEventArgs : FTPCancelableEventArgs
	{
	    protected FTPFile remote, local;

	    protected FTPSyncResults theResults;

		internal FTPSyncEventArgs(string local, string remote, bool canBeCancelled, bool cancel, Exception ex, FTPSyncResults results) 
			: this (new FTPFile (local, 0, true, DateTime.MinValue), new FTPFile (remote, 0, true, DateTime.MinValue), canBeCancelled, cancel, ex) {
			theResults = results;
		}
		internal FTPSyncEventArgs(FTPFile local, FTPFile remote, bool canBeCancelled, bool cancel, Exception ex) : base (canBeCancelled, cancel, ex) {
			this.local = local;
			this.remote = remote;
		}

		public FTPFile LocalDirectory
		{
			get { return local; }
		}
		public FTPFile RemoteDirectory
		{
			get { return remote; }
		}
		public FTPSyncResults Results { 
			get { 
				return theResults;
			}
		}

	}
}
