using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Results of a synchronization operation.
	/// </summary>
	public class FTPSyncResults {
		private object syncLock = new object();
		private ArrayList filePairs = new ArrayList();
		private Hashtable fileActions = new Hashtable();
		private Hashtable actionResults = new Hashtable();
		private Hashtable exceptions = new Hashtable();
		private ArrayList remoteDirectories = new ArrayList();

	
		/// <summary>
		/// Walks the listing recursively and records every entry with a Children list as a
		/// directory path. If a directory's path is a key in failures, its exception is copied so
		/// GetException(string) can return it.
		/// </summary>
		internal void CollectRemoteDirectories (FTPFile[] list, string parent, Hashtable failures) {
			foreach (FTPFile child in list)
				if (child.Children != null) {
					string childPath = PathUtil.Combine(parent, child.Name);
					if (failures.ContainsKey (childPath))
						exceptions [childPath] = failures [childPath];
					remoteDirectories.Add (childPath);
					CollectRemoteDirectories (child.Children, childPath, failures);
				}
		}
		/// <summary>
		/// One call per file pair. The lock allows worker threads to add results at the same time.
		/// Adding the same pair twice lists it twice in FilePairs but keeps only the last action,
		/// result and exception.
		/// </summary>
		internal void AddResult (FTPFileSyncPair filePair, FTPSyncFileAction action, bool successOrFailure, Exception ex) {
			lock (syncLock) {
				filePairs.Add (filePair);
				fileActions [filePair] = action;
				actionResults [filePair] = successOrFailure;
				exceptions [filePair] = ex;
			}
		}
		/// <summary>
		/// Exceptions and remoteDirectories are left as they are, so directory failures and stale
		/// per-pair exceptions remain after this call.
		/// </summary>
		internal void ClearResults() {
			filePairs.Clear();
			fileActions.Clear();
			actionResults.Clear();
		}
		/// <summary>
		/// Array of remote directories included in the synchronization.
		/// </summary>
		public string[] RemoteDirectories { get { return (string[])remoteDirectories.ToArray(typeof(string)); } }

		/// <summary>
		/// Array of FileSyncPair objects representing the results of the
		/// synchroniztion.
		/// </summary>
		public FTPFileSyncPair[] FilePairs { get { return (FTPFileSyncPair[])filePairs.ToArray(typeof(FTPFileSyncPair)); } }
		/// <summary> 
		/// The action applied to the given file pair.
		/// </summary>
		public FTPSyncFileAction GetFileAction (FTPFileSyncPair filePair) {
			// Membership is checked in fileActions because AddResult always fills it together with
			// actionResults.
			if (!fileActions.ContainsKey(filePair))
				throw new ArgumentOutOfRangeException ("No such file-pair: " + filePair.RelativePath );
			return (FTPSyncFileAction)fileActions [filePair];
		} 	/// <summary> 
		/// Whether the file was successfully synchronized.
		/// </summary>
		public bool GetActionSucceeded (FTPFileSyncPair filePair) {
			if (!fileActions.ContainsKey(filePair))
				throw new ArgumentOutOfRangeException ("No such file-pair: " + filePair.RelativePath);
			return (bool )actionResults [filePair];
		}
	
		/// <summary>
		/// Returns null if the pair is unknown or completed without an exception.
		/// </summary>
		public Exception GetException (FTPFileSyncPair filePair) {
			return (Exception)exceptions [filePair];
		}
		/// <summary>
		/// Gets the exception (if any) that occurred when synchronizing 
		/// the given directory.
		/// </summary>
		public Exception GetException (string directory) {
			return (Exception)exceptions [directory];
		}
		/// <summary>
		/// Total number of files considered during synchronization.
		/// </summary>
		public int TotalCount { get { return filePairs.Count; } }
		/// <summary>
		/// Total number of files actions performed successfully.
		/// </summary>
		public int SuccessCount {
			// This is recounted on every access, at O(n) per call. It is not locked against
			// concurrent AddResult calls.
			get {
				int count = 0;
				foreach (FTPFileSyncPair p in filePairs) if (GetActionSucceeded (p)) count ++;
				return count;
			}
		}
		/// <summary>
		/// Total number of failures that occurred performing synchonization actions.
		/// </summary>
		public int FailureCount {
			get {
				int count = 0;
				foreach (FTPFileSyncPair p in filePairs) if (!GetActionSucceeded (p)) count ++;
				return count;
			}
		}
		///  <summary>
		///  Summary of results.
		///  </summary>
		public override string ToString () { return ToString (false); }
		/// <summary>
		///  Summary or verbose results.
		///  </summary>
		public string ToString (bool verbose) {
			StringBuilder str = new StringBuilder ();
			// The invariant culture and "\n" keep the output the same on every platform.
			str.AppendFormat (CultureInfo.InvariantCulture, "Remote directories: {0}\n", remoteDirectories.Count);
			if (verbose) {
				foreach (string dir in remoteDirectories) {
					Exception dirException = GetException (dir);
					str.AppendFormat (CultureInfo.InvariantCulture, "  {0}: {1}\n", dir, dirException == null ? "OK" : dirException.Message);
				}
			}
			str.AppendFormat (CultureInfo.InvariantCulture, "Total files: {0}\n", TotalCount);
			str.AppendFormat (CultureInfo.InvariantCulture, "Successes:   {0}\n", SuccessCount);
			if (verbose) {
				foreach (FTPFileSyncPair p in FilePairs) if (GetActionSucceeded (p)) str.AppendFormat (CultureInfo.InvariantCulture, "  {0}: {1} OK\n", p.RelativePath, GetFileAction (p));
			}
			str.AppendFormat (CultureInfo.InvariantCulture, "Failures:    {0}\n", FailureCount);
			if (verbose) {
				foreach (FTPFileSyncPair p in FilePairs) if (!GetActionSucceeded (p)) str.AppendFormat(CultureInfo.InvariantCulture, "  {0}: {1} {2}\n", p.RelativePath, GetFileAction (p), GetException (p));
			}
			return str.ToString ();
		}

	}
}
