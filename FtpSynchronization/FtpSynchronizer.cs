/*
 * Compares a local directory tree with a server directory over an FTP connection and brings one
 * side in line with the other, as FTPSyncRules direct. BeginSynchronize builds a SyncTask and
 * hands off to the thread pool. Unless an always-upload run skips it, the server path is checked
 * and listed; then Synchronize, on a pool thread, lists local files, pairs entries by relative
 * path, picks an action per pair, creates needed directories and starts deletes and transfers.
 * Each started operation holds one count on the task's TransferCounter until its callback releases
 * it, and a count of zero runs OnSynchronizeComplete. The cancelled flag and ActiveTransfers are
 * shared by all threads of a run, guarded by cancelLock and the list's SyncRoot.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp;
using ThreadingPrimitives;

namespace FtpSynchronization;

internal class FtpSynchronizer
{
	/// <summary>
	/// Carries one run's state through every callback, either as AsyncState or as the IAsyncResult
	/// itself; it is built with usePool false and the connection's next task ID, and the
	/// constructor stores the connection in the inherited conn field.
	/// </summary>
	private class SyncTask : FTPTask
	{
		public FTPSyncRules Rules;

		public string LocalPath;

		public string ServerPath;

		public TransferCounter Counter;

		public FTPSyncResults Results;

		/// <summary>
		/// Passed to the listing call only when StopOnError is off, and always passed to
		/// Results.CollectRemoteDirectories after the listing.
		/// </summary>
		public Hashtable ListingCache = new Hashtable();

		public SyncTask(object sender, ExFTPConnection connection, AsyncCallback callback, object state, MethodIdentifier method, params object[] arguments)
			: base(sender, connection.NextTaskID(), usePool: false, null, callback, state, method, arguments)
		{
			conn = connection;
		}

		/// <summary>
		/// EndSynchronize and Synchronize block here until the task completes, then get the Results
		/// object that AddResult calls filled in place.
		/// </summary>
		internal override object GetResult()
		{
			WaitForCompletion();
			return Results;
		}

		/// <summary>
		/// The argument is dropped, because the result is the shared Results object rather than a
		/// returned value.
		/// </summary>
		internal override void SetResult(object result)
		{
		}
	}

	/// <summary>
	/// Tracks outstanding operations for one run: activeCount drives completion, while totalCount
	/// only grows and is exposed as TotalCount.
	/// </summary>
	private class TransferCounter
	{
		private AsyncCallback callback;

		private SyncTask task;

		private Logger log = Logger.GetLogger("TransferCounter");

		private int activeCount = 0;

		private int totalCount = 0;

		/// <summary>
		/// Maps a path to the exception its operation threw: a failed download is keyed by remote
		/// path, while upload, delete and date-setting failures are keyed by relative path.
		/// </summary>
		private Hashtable failures = new Hashtable();

		protected object syncLock = new object();

		public int TotalCount
		{
			get { return totalCount; }
		}

		public Hashtable Failures
		{
			get { return failures; }
		}

		public TransferCounter(AsyncCallback callback, SyncTask task)
		{
			this.callback = callback;
			this.task = task;
		}

		/// <summary>
		/// Every Increment must be matched by exactly one Decrement; the callback fires when the
		/// active count returns to zero. SynchronizeFiles holds one count while it queues, so a
		/// transfer that finishes before the next one is queued does not complete the run.
		/// </summary>
		public void Increment()
		{
			lock (syncLock)
			{
				activeCount++;
				totalCount++;
				log.Log(Level.ALL, "TransferCounter incremented to {0}", activeCount);
			}
		}

		public void Decrement()
		{
			lock (syncLock)
			{
				activeCount--;
				log.Log(Level.ALL, "TransferCounter decremented to {0}", activeCount);
				// The callback runs while syncLock is held, on the thread that made the last
				// Decrement. Example: SynchronizeFiles takes 1 and two downloads raise it to 3; if
				// both finish before the loop ends, the count falls to 1 and only
				// SynchronizeFiles' final Decrement reaches 0.
				if (activeCount == 0 && callback != null)
				{
					log.Log(Level.ALL, "Invoking callback");
					callback(task);
				}
			}
		}

		public void RecordFailure(string path, Exception ex)
		{
			failures[path] = ex;
		}
	}

	/// <summary>
	/// AsyncState for one operation, so its callback knows which pair and action it reports and
	/// whose counter to release.
	/// </summary>
	private class TransferState
	{
		public SyncTask Task;

		public FTPFileSyncPair Pair;

		public FTPSyncFileAction Action;

		public TransferState(SyncTask task, FTPFileSyncPair pair, FTPSyncFileAction action)
		{
			Task = task;
			Pair = pair;
			Action = action;
		}
	}

	private ILogTag logTag;

	private Logger log = Logger.GetLogger("FTPSynchronizer");

	private ExFTPConnection connection = null;

	/// <summary>
	/// Set by Cancel and reset by each BeginSynchronize; it is read under cancelLock while actions
	/// are chosen, and it is passed to OnSynchronized as the cancelled flag.
	/// </summary>
	private bool cancelled = false;

	private object cancelLock = new object();

	/// <summary>
	/// Holds the IAsyncResult of each started remote delete, download and upload until its callback
	/// removes it; Cancel snapshots and clears the list, so removal from an emptied list changes
	/// nothing.
	/// </summary>
	public ArrayList ActiveTransfers = new ArrayList();

	/// <summary>
	/// Starts with one permit; the worker tries to take it without waiting, and CompleteTask
	/// releases it.
	/// </summary>
	private CountingSemaphore syncSemaphore = new CountingSemaphore(1);

	public FtpSynchronizer(ExFTPConnection connection, ILogTag logTag)
	{
		this.connection = connection;
		this.logTag = logTag;
	}

	public ILogTag LogTag
	{
		get { return logTag; }
		set { logTag = value; }
	}

	/// <summary>
	/// Argument checks run on the caller's thread and throw at once; the rest is queued to the
	/// thread pool, and the task is returned immediately as the IAsyncResult. Paths are resolved
	/// against the connection's current local and server directories.
	/// </summary>
	public IAsyncResult BeginSynchronize(FTPSyncRules rules, string localDirectory, string serverDirectory, AsyncCallback callback, object state)
	{
		log.Info("Synchronize " + localDirectory + " with " + serverDirectory);
		if (rules.FilterType == FTPFilterType.Callback && rules.FilterCallback == null)
		{
			throw new ArgumentNullException("SyncRules.FilterCallback");
		}
		if (localDirectory == null)
		{
			throw new ArgumentNullException("localDirectory");
		}
		if (serverDirectory == null)
		{
			throw new ArgumentNullException("serverDirectory");
		}
		// Cleared before the task is built, so a Cancel from an earlier run does not stop this one
		// at its first check.
		cancelled = false;
		SyncTask task = new SyncTask(this, connection, callback, state, MethodIdentifier.Synchronize, rules, localDirectory, serverDirectory);
		task.Rules = rules;
		task.LocalPath = ResolveLocalDirectory(connection.LocalDirectory, localDirectory);
		task.ServerPath = ResolveServerDirectory(connection.ServerDirectory, serverDirectory);
		log.Debug("Local directory: " + task.LocalPath + ", Server directory: " + task.ServerPath);
		task.Results = new FTPSyncResults();
		// Completion is tied to the counter reaching zero, not to any single step returning.
		task.Counter = new TransferCounter(OnSynchronizeComplete, task);
		ThreadPool.QueueUserWorkItem(delegate(object s)
		{
			try
			{
				Logger.SetTag(LogTag);
				syncSemaphore.TryAcquire(0);
				// An always-upload run skips the existence check and the listing and continues
				// with an empty remote set, so every local entry pairs with no remote file.
				if (rules.Direction == TransferDirection.UPLOAD && rules.TransferAlways)
				{
					QueueSynchronize(task, new FTPFile[0]);
				}
				else
				{
					connection.BeginDirectoryExists(task.ServerPath, OnDirectoryExists, task);
				}
			}
			catch (Exception ex)
			{
				// A failure while starting cancels the run, records the exception on the task and
				// completes it, which also releases the semaphore; errors during that cleanup are
				// only logged.
				log.Error(ex);
				try
				{
					Cancel();
					connection.TaskProcessor.FailTask(task, ex);
					CompleteTask(task, connection);
				}
				catch (Exception ex2)
				{
					log.Error(ex2);
				}
			}
			finally
			{
				Logger.ClearTag();
			}
		});
		return task;
	}

	/// <summary>
	/// Checks that the result came from a Synchronize call, then blocks in SyncTask.GetResult until
	/// the task completes.
	/// </summary>
	public FTPSyncResults EndSynchronize(IAsyncResult asyncResult)
	{
		connection.CheckAsyncResult(asyncResult, MethodIdentifier.Synchronize);
		return (FTPSyncResults)((FTPTask)asyncResult).GetResult();
	}

	[MethodIdentifierAttribute(MethodIdentifier.Synchronize, typeof(FTPSyncRules), typeof(string), typeof(string))]
	public FTPSyncResults Synchronize(FTPSyncRules rules, string localDirectory, string serverDirectory)
	{
		return EndSynchronize(BeginSynchronize(rules, localDirectory, serverDirectory, null, null));
	}

	/// <summary>
	/// Setting the flag under cancelLock means MatchDirectories, which checks it under the same
	/// lock, sees either the old state or a fully cancelled one.
	/// </summary>
	public void Cancel()
	{
		lock (cancelLock)
		{
			cancelled = true;
			CancelActiveTransfers();
		}
	}

	/// <summary>
	/// Copies and clears the list, then cancels each copy, all under SyncRoot, so callbacks that
	/// want the lock wait until the loop ends; one task's exception is logged and the rest are
	/// still cancelled.
	/// </summary>
	private void CancelActiveTransfers()
	{
		if (ActiveTransfers == null)
		{
			return;
		}
		lock (ActiveTransfers.SyncRoot)
		{
			log.Debug("Cancelling {0} tasks", ActiveTransfers.Count);
			FTPTask[] tasks = (FTPTask[])ActiveTransfers.ToArray(typeof(FTPTask));
			ActiveTransfers.Clear();
			foreach (FTPTask task in tasks)
			{
				try
				{
					task.Cancel();
				}
				catch (Exception ex)
				{
					log.Error(ex);
				}
			}
			log.Debug("All tasks cancelled");
		}
	}

	/// <summary>
	/// A missing server directory goes straight to Synchronize with no remote files; otherwise the
	/// directory is listed, with OnGetFileInfos as the continuation.
	/// </summary>
	private void OnDirectoryExists(IAsyncResult result)
	{
		Logger.SetTag(logTag);
		SyncTask task = (SyncTask)result.AsyncState;
		ExFTPConnection taskConnection = task.Connection;
		try
		{
			bool exists = taskConnection.EndDirectoryExists(result);
			if (!exists)
			{
				log.Debug("Remote directory does not exist");
				QueueSynchronize(task, new FTPFile[0]);
				return;
			}
			log.Debug("Remote directory exists - get listing");
			// The listing applies the name filter only when FilterOnServer is set; otherwise
			// PassesFilter does the filtering later.
			string fileNameFilter = (task.Rules.FilterOnServer ? task.Rules.FileNameFilter : null);
			if (task.Rules.StopOnError)
			{
				taskConnection.BeginGetFileInfos(task.ServerPath, fileNameFilter, task.Rules.IncludeSubdirectories, OnGetFileInfos, task);
			}
			else
			{
				taskConnection.BeginGetFileInfos(task.ServerPath, fileNameFilter, task.Rules.IncludeSubdirectories, task.ListingCache, OnGetFileInfos, task);
			}
		}
		catch (Exception ex)
		{
			try
			{
				Cancel();
				taskConnection.TaskProcessor.FailTask(task, ex);
				CompleteTask(task, taskConnection);
			}
			catch (Exception ex2)
			{
				log.Error(ex2);
			}
		}
		finally
		{
			Logger.ClearTag();
		}
	}

	/// <summary>
	/// Completes the task on the connection's task processor, then returns the semaphore permit;
	/// each path that ends a run calls this.
	/// </summary>
	private void CompleteTask(SyncTask task, ExFTPConnection taskConnection)
	{
		taskConnection.TaskProcessor.CompleteTask(task, taskConnection);
		syncSemaphore.Release();
	}

	/// <summary>
	/// Records the remote directories found by the listing in Results, then moves the remaining
	/// work to a pool thread through QueueSynchronize.
	/// </summary>
	private void OnGetFileInfos(IAsyncResult result)
	{
		try
		{
			Logger.SetTag(logTag);
			SyncTask task = (SyncTask)result.AsyncState;
			ExFTPConnection taskConnection = task.Connection;
			try
			{
				FTPFile[] remoteFiles = task.Connection.EndGetFileInfos(result);
				log.Debug("OnGetFileInfos: " + remoteFiles.Length + " remote files");
				task.Results.CollectRemoteDirectories(remoteFiles, task.ServerPath, task.ListingCache);
				QueueSynchronize(task, remoteFiles);
			}
			catch (Exception ex)
			{
				try
				{
					Cancel();
					taskConnection.TaskProcessor.FailTask(task, ex);
					CompleteTask(task, taskConnection);
				}
				catch (Exception ex2)
				{
					log.Error(ex2);
				}
			}
		}
		catch (Exception ex3)
		{
			log.Error(ex3);
		}
		finally
		{
			Logger.ClearTag();
		}
	}

	/// <summary>
	/// Takes the local scan, matching and queuing off the callback thread; Synchronize handles its
	/// own failures, so this catch only logs what escapes.
	/// </summary>
	private void QueueSynchronize(SyncTask task, FTPFile[] remoteFiles)
	{
		ThreadPool.QueueUserWorkItem(delegate(object state)
		{
			try
			{
				Logger.SetTag(LogTag);
				Synchronize(task, remoteFiles);
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
			finally
			{
				Logger.ClearTag();
			}
		});
	}

	/// <summary>
	/// The order matters: actions are chosen for every pair before the OnSynchronizing hook runs,
	/// and directories are created before any file operation starts, so files whose directory
	/// failed can be skipped.
	/// </summary>
	private void Synchronize(SyncTask task, FTPFile[] remoteFiles)
	{
		log.Debug("Synchronize() - entry");
		ExFTPConnection taskConnection = task.Connection;
		try
		{
			ArrayList pairs = new ArrayList();
			ArrayList remoteDirectories = new ArrayList();
			FTPFile[] localFiles = GetLocalFileListing(taskConnection, task.LocalPath, task.Rules.IncludeSubdirectories);
			Hashtable actions = MatchDirectories(task, localFiles, remoteFiles, pairs, remoteDirectories);
			// A false return from OnSynchronizing abandons the run before anything changes:
			// OnSynchronized is raised with cancelled true, and the task completes without going
			// through the counter.
			if (!taskConnection.OnSynchronizing(task.LocalPath, task.ServerPath))
			{
				taskConnection.OnSynchronized(task.LocalPath, task.ServerPath, cancelled: true, task.GetException(), task.Results);
				CompleteTask(task, taskConnection);
				return;
			}
			// Keys are the relative paths whose directory creation failed, and values are the
			// exceptions; entries are added only when StopOnError is off.
			Hashtable failedDirectories = new Hashtable();
			CreateDirectoryTree(taskConnection, task, remoteDirectories, actions, failedDirectories);
			SynchronizeFiles(task, pairs, actions, failedDirectories);
		}
		catch (Exception ex)
		{
			// A throw from any step, whether a cancel check or a StopOnError rethrow, fails and
			// completes the task here rather than through the counter.
			try
			{
				Cancel();
				taskConnection.TaskProcessor.FailTask(task, ex);
				CompleteTask(task, taskConnection);
			}
			catch (Exception ex2)
			{
				log.Error(ex2);
			}
		}
		finally
		{
			log.Debug("Synchronize() - exit");
		}
	}

	/// <summary>
	/// Runs once the transfer counter drops to zero, at once when nothing was queued; any
	/// recorded failure turns the task result into an FTPSyncException before completion is
	/// signalled.
	/// </summary>
	private void OnSynchronizeComplete(IAsyncResult result)
	{
		try
		{
			Logger.SetTag(logTag);
			// The counter passes the SyncTask itself as the IAsyncResult, hence the direct cast.
			SyncTask task = (SyncTask)result;
			ExFTPConnection taskConnection = task.Connection;
			if (task.Results.FailureCount > 0)
			{
				// Example: 2 failures in 10 results give the message "2 out of 10 transfers
				// failed".
				string message = $"{task.Results.FailureCount} out of {task.Results.TotalCount} transfers failed";
				task.SetException(new FTPSyncException(message, task.Results));
			}
			taskConnection.OnSynchronized(task.LocalPath, task.ServerPath, cancelled, task.GetException(), task.Results);
			CompleteTask(task, taskConnection);
		}
		catch (Exception ex)
		{
			log.Error(ex);
		}
		finally
		{
			Logger.ClearTag();
		}
	}

	/// <summary>
	/// Pairs local and remote entries, then asks GetSyncAction for each pair; the returned table
	/// maps each pair to its action, and pairs and remoteDirectories are filled along the way.
	/// </summary>
	private Hashtable MatchDirectories(SyncTask task, FTPFile[] localFiles, FTPFile[] remoteFiles, ArrayList pairs, ArrayList remoteDirectories)
	{
		log.Debug("MatchDirectories() - entry");
		// Dot entries are removed only from a non-empty remote listing; the local listing is used
		// as given.
		if (remoteFiles.Length != 0)
		{
			remoteFiles = FilterDotDirectories(task.Rules.IncludeSubdirectories, remoteFiles);
		}
		MatchFiles(task.LocalPath, localFiles, task.ServerPath, remoteFiles, pairs, remoteDirectories);
		Hashtable actions = new Hashtable();
		foreach (FTPFileSyncPair pair in pairs)
		{
			// The flag is checked for each pair, so a Cancel during a long matching pass ends the
			// run with a cancelled exception, which Synchronize catches.
			lock (cancelLock)
			{
				if (cancelled)
				{
					throw new FTPTransferCancelledException("Synchronize operation cancelled.", 0L);
				}
			}
			actions[pair] = GetSyncAction(task.Rules, pair, task.Connection.TimeIncludesSeconds);
		}
		log.Debug("MatchDirectories() - exit");
		return actions;
	}

	/// <summary>
	/// Joins the two trees on a forward-slash relative path. Each local entry pairs with the remote
	/// entry of the same key, or with null, and remote-only entries pair with a null local file.
	/// Example: local root C:\a\ holding C:\a\x\f.txt and server root /r/ holding /r/x/f.txt both
	/// index as x/f.txt and form one pair.
	/// </summary>
	private void MatchFiles(string localDir, FTPFile[] localFiles, string remoteDir, FTPFile[] remoteFiles, ArrayList pairs, ArrayList remoteDirectories)
	{
		Hashtable localTable = new Hashtable();
		ArrayList localDirectories = new ArrayList();
		// Local paths are made to end in a separator so the root prefix is stripped cleanly when
		// building relative keys.
		if (!localDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
		{
			localDir += Path.DirectorySeparatorChar;
		}
		IndexFiles(localDir, localFiles, localTable, localDirectories);
		Hashtable remoteTable = new Hashtable();
		remoteDir = AppendSlash(remoteDir);
		IndexFiles(remoteDir, remoteFiles, remoteTable, remoteDirectories);
		// Removing matched keys from remoteTable leaves only remote-only entries for the second
		// loop; iterating copies avoids changing a table while enumerating it.
		foreach (string path in new ArrayList(localTable.Keys))
		{
			pairs.Add(new FTPFileSyncPair(path, (FTPFile)localTable[path], (FTPFile)remoteTable[path]));
			remoteTable.Remove(path);
		}
		foreach (string path in new ArrayList(remoteTable.Keys))
		{
			pairs.Add(new FTPFileSyncPair(path, null, (FTPFile)remoteTable[path]));
		}
		pairs.Sort();
		if (log.IsEnabledFor(Level.ALL))
		{
			log.Log(Level.ALL, "Pairs:");
			foreach (FTPFileSyncPair pair in pairs)
			{
				log.Log(Level.ALL, "  {0}: {1} <-> {2}", pair.RelativePath, pair.LocalFile != null ? pair.LocalFile.Path : "(none)", pair.RemoteFile != null ? pair.RemoteFile.Path : "(none)");
			}
		}
	}

	/// <summary>
	/// Recurses into directory children, storing every entry under its root-relative key and adding
	/// each directory's full path to directories. An entry outside rootDir keeps its full path as
	/// its key, a repeated key keeps the last entry, and a null array adds nothing.
	/// </summary>
	private void IndexFiles(string rootDir, FTPFile[] files, Hashtable table, ArrayList directories)
	{
		if (files == null)
		{
			return;
		}
		foreach (FTPFile file in files)
		{
			string relativePath = file.Path;
			if (relativePath.StartsWith(rootDir))
			{
				relativePath = relativePath.Substring(rootDir.Length);
			}
			// Backslashes become forward slashes, so local Windows paths match server paths.
			relativePath = relativePath.Replace("\\", "/");
			table[relativePath] = file;
			if (file.Dir)
			{
				directories.Add(file.Path);
				IndexFiles(rootDir, file.Children, table, directories);
			}
		}
	}

	/// <summary>
	/// Makes sure the parent directory exists for each download target locally and for each upload
	/// target on the server. With StopOnError the first failure propagates; otherwise the failing
	/// relative path goes into failedDirectories and the loop continues.
	/// </summary>
	private void CreateDirectoryTree(ExFTPConnection taskConnection, SyncTask task, ArrayList remoteDirectories, Hashtable actions, Hashtable failedDirectories)
	{
		log.Debug("CreateDirectoryTree - entry");
		string serverDirectory = taskConnection.ServerDirectory;
		try
		{
			foreach (FTPFileSyncPair key in actions.Keys)
			{
				FTPSyncFileAction action = (FTPSyncFileAction)actions[key];
				string localPath;
				string relativeDir;
				switch (action)
				{
				case FTPSyncFileAction.Download:
					localPath = key.RelativePath;
					try
					{
						// CombineLocalPath throws when the relative path climbs out of LocalPath,
						// so such a pair fails here before any directory is created.
						localPath = CombineLocalPath(task.LocalPath, key.RelativePath.Replace('/', Path.DirectorySeparatorChar));
						CreateLocalDirectory(Path.GetDirectoryName(localPath));
					}
					catch (Exception ex)
					{
						if (task.Rules.StopOnError)
						{
							throw;
						}
						log.Error("Error while creating {0}", ex, localPath);
						failedDirectories[key.RelativePath] = ex;
					}
					break;
				case FTPSyncFileAction.Upload:
					{
						string serverPath = task.ServerPath + key.RelativePath;
						// A directory's own path is created; for a file, its path up to and
						// including the last slash is used. Example: ServerPath /r/ and relative
						// a/b.txt give /r/a/b.txt and dirPath /r/a/.
						string dirPath = (key.LocalFile.Dir ? serverPath : serverPath.Substring(0, serverPath.LastIndexOf("/") + 1));
						// Same rule on the relative path: a/ in that example, and an empty string
						// for a top-level file.
						relativeDir = (key.LocalFile.Dir ? key.RelativePath : key.RelativePath.Substring(0, key.RelativePath.LastIndexOf("/") + 1));
						try
						{
							if (FindFailedParent(relativeDir, failedDirectories.Keys) == null)
							{
								CreateRemoteDir(taskConnection, dirPath, remoteDirectories, failedDirectories, task.ServerPath);
							}
						}
						catch (Exception ex)
						{
							if (task.Rules.StopOnError)
							{
								throw;
							}
							log.Error("Error while creating {0}", ex, relativeDir);
							failedDirectories[relativeDir] = ex;
						}
						break;
					}
				}
			}
		}
		finally
		{
			// The server directory read on entry is restored even when an exception escapes.
			taskConnection.ServerDirectory = serverDirectory;
		}
		log.Debug("CreateDirectoryTree - exit");
	}

	/// <summary>
	/// Recursing on the parent first builds missing ancestors from the top down.
	/// </summary>
	private void CreateLocalDirectory(string path)
	{
		if (!Directory.Exists(path))
		{
			CreateLocalDirectory(Path.GetDirectoryName(path));
			log.Debug("Creating local directory {0}", path);
			Directory.CreateDirectory(path);
		}
		else
		{
			log.Debug("Local directory {0} exists", path);
		}
	}

	/// <summary>
	/// Both paths lose a trailing slash, unless they are just /, so cache entries and comparisons
	/// use one form. An uncached path has its parent handled first, is checked on the server and
	/// created if missing, and is cached either way. Example: root /r with /r/a/b uncached handles
	/// /r, then /r/a, then /r/a/b.
	/// </summary>
	private void CreateRemoteDir(ExFTPConnection taskConnection, string dirPath, ArrayList remoteDirectories, Hashtable failedDirectories, string rootDir)
	{
		if (dirPath.Length > 1 && dirPath.EndsWith("/"))
		{
			dirPath = dirPath.Substring(0, dirPath.Length - 1);
		}
		if (rootDir.Length > 1 && rootDir.EndsWith("/"))
		{
			rootDir = rootDir.Substring(0, rootDir.Length - 1);
		}
		log.Debug("CreateRemoteDir(dirPath={0}, rootDir={1})", dirPath, rootDir);
		if (!remoteDirectories.Contains(dirPath))
		{
			log.Debug("Remote dir {0} not cached", dirPath);
			if (dirPath == rootDir)
			{
				if (!taskConnection.DirectoryExists(rootDir))
				{
					log.Debug("Creating remote base directory {0}", rootDir);
					taskConnection.CreateDirectory(rootDir);
				}
			}
			else
			{
				// A path whose only slash is the leading one has no parent to handle first.
				if (dirPath.LastIndexOf("/") > 0)
				{
					string parent = dirPath.Substring(0, dirPath.LastIndexOf("/"));
					CreateRemoteDir(taskConnection, parent, remoteDirectories, failedDirectories, rootDir);
				}
				if (!taskConnection.DirectoryExists(dirPath))
				{
					log.Debug("Creating remote directory {0}", dirPath);
					taskConnection.CreateDirectory(dirPath);
				}
			}
			remoteDirectories.Add(dirPath);
		}
		else
		{
			log.Debug("Remote dir {0} already cached", dirPath);
		}
	}

	/// <summary>
	/// Applies each pair's action in sorted order. Local deletes run inline; remote deletes,
	/// downloads and uploads are started here and finish in callbacks. Directory entries get no
	/// file operation, and pairs with action None record no result.
	/// </summary>
	private void SynchronizeFiles(SyncTask task, ArrayList pairs, Hashtable actions, Hashtable failedDirectories)
	{
		log.Debug("SynchronizeFiles() - entry");
		task.Counter.Increment();
		foreach (FTPFileSyncPair pair in pairs)
		{
			FTPSyncFileAction action = (FTPSyncFileAction)actions[pair];
			// A pair under a failed directory is reported as failed with that directory's
			// exception and is not attempted.
			string failedParent = FindFailedParent(pair.RelativePath, failedDirectories.Keys);
			if (failedParent != null)
			{
				log.Debug("Skipping {0} since creation of parent directory failed", pair.RelativePath);
				task.Results.AddResult(pair, action, successOrFailure: false, (Exception)failedDirectories[failedParent]);
				continue;
			}
			log.Debug("Applying action {0} to {1} <=> {2}", action, pair.LocalFile != null ? pair.LocalFile.Path : "null", pair.RemoteFile != null ? pair.RemoteFile.Path : "null");
			try
			{
				switch (action)
				{
				case FTPSyncFileAction.DeleteLocal:
					if (!pair.LocalFile.Dir)
					{
						// Completes inline, so it uses neither the counter nor ActiveTransfers.
						File.Delete(pair.LocalFile.Path);
						task.Results.AddResult(pair, action, successOrFailure: true, null);
						log.Debug("DeleteLocalFile {0} {1}", task.LocalPath, pair);
					}
					break;
				case FTPSyncFileAction.DeleteRemote:
					if (!pair.RemoteFile.Dir)
					{
						DeleteRemoteFile(task, pair, action);
					}
					break;
				case FTPSyncFileAction.Download:
					if (!pair.RemoteFile.Dir)
					{
						DownloadFile(task, pair, action);
					}
					break;
				case FTPSyncFileAction.Upload:
					if (!pair.LocalFile.Dir)
					{
						UploadFile(task, pair, action);
					}
					break;
				}
			}
			catch (Exception ex)
			{
				// Catches failures to start an operation or to delete locally; with StopOnError,
				// the exception rises to Synchronize, which fails the task.
				task.Results.AddResult(pair, action, successOrFailure: false, ex);
				if (task.Rules.StopOnError)
				{
					throw;
				}
			}
		}
		// The count taken before queuing is released here, so completion fires only once every
		// transfer has been queued and finished, or at once when nothing was queued.
		task.Counter.Decrement();
		log.Debug("SynchronizeFiles() - exit");
	}

	/// <summary>
	/// The counter is raised before the transfer begins, so a callback that fires at once still has
	/// a count to release; the IAsyncResult then goes into ActiveTransfers so Cancel can reach it.
	/// </summary>
	private void DownloadFile(SyncTask task, FTPFileSyncPair pair, FTPSyncFileAction action)
	{
		log.Debug("DownloadFile {0} {1}", task.LocalPath, pair);
		// A relative path that resolves outside LocalPath throws here, before the counter is
		// touched.
		string localFile = CombineLocalPath(task.LocalPath, pair.RelativePath);
		task.Counter.Increment();
		ExFTPConnection taskConnection = task.Connection;
		IAsyncResult transfer = taskConnection.BeginDownloadFile(localFile, pair.RemoteFile.Path, OnDownloaded, new TransferState(task, pair, action));
		lock (ActiveTransfers.SyncRoot)
		{
			ActiveTransfers.Add(transfer);
		}
	}

	/// <summary>
	/// Same counter and ActiveTransfers steps as DownloadFile; the target is the slash-terminated
	/// ServerPath plus the relative path.
	/// </summary>
	private void UploadFile(SyncTask task, FTPFileSyncPair pair, FTPSyncFileAction action)
	{
		log.Debug("UploadFile {0} {1}", task.ServerPath, pair);
		string remoteFile = AppendSlash(task.ServerPath) + pair.RelativePath;
		task.Counter.Increment();
		ExFTPConnection taskConnection = task.Connection;
		IAsyncResult transfer = taskConnection.BeginUploadFile(pair.LocalFile.Path, remoteFile, OnUploaded, new TransferState(task, pair, action));
		lock (ActiveTransfers.SyncRoot)
		{
			ActiveTransfers.Add(transfer);
		}
	}

	/// <summary>
	/// Same pattern as UploadFile, starting a remote delete instead of a transfer.
	/// </summary>
	private void DeleteRemoteFile(SyncTask task, FTPFileSyncPair pair, FTPSyncFileAction action)
	{
		log.Debug("DeleteRemoteFile {0} {1}", task.ServerPath, pair);
		string remoteFile = AppendSlash(task.ServerPath) + pair.RelativePath;
		task.Counter.Increment();
		ExFTPConnection taskConnection = task.Connection;
		IAsyncResult transfer = taskConnection.BeginDeleteFile(remoteFile, OnDeleteFile, new TransferState(task, pair, action));
		lock (ActiveTransfers.SyncRoot)
		{
			ActiveTransfers.Add(transfer);
		}
	}

	/// <summary>
	/// Records each outcome in Results and, on error, also in the counter's failures. A cancelled
	/// transfer is recorded but releases no count. Any other error under StopOnError cancels the
	/// remaining transfers and calls OnSynchronizeComplete directly; otherwise the entry is removed
	/// and its count released.
	/// </summary>
	private void OnDownloaded(IAsyncResult result)
	{
		try
		{
			Logger.SetTag(logTag);
			TransferState state = (TransferState)result.AsyncState;
			log.Log(Level.ALL, "OnDownloaded {0}", state.Pair);
			try
			{
				connection.EndDownloadFile(result);
				state.Task.Results.AddResult(state.Pair, state.Action, successOrFailure: true, null);
			}
			catch (Exception ex)
			{
				state.Task.Results.AddResult(state.Pair, state.Action, successOrFailure: false, ex);
				state.Task.Counter.RecordFailure(state.Pair.RemoteFile.Path, ex);
				if (!(ex is FTPTaskCancelledException) && state.Task.Rules.StopOnError)
				{
					CancelActiveTransfers();
					OnSynchronizeComplete(state.Task);
				}
				else if (!(ex is FTPTaskCancelledException))
				{
					lock (ActiveTransfers.SyncRoot)
					{
						ActiveTransfers.Remove(result);
					}
					state.Task.Counter.Decrement();
				}
				return;
			}
			try
			{
				// When SyncLocalDateAfterDownload is set, the local write time is copied from the
				// server, so a later date comparison finds the two equal; a failure here is noted
				// on the counter only, not in Results.
				if (state.Task.Rules.SyncLocalDateAfterDownload)
				{
					FileInfo fileInfo = new FileInfo(CombineLocalPath(state.Task.LocalPath, state.Pair.RelativePath));
					fileInfo.LastWriteTime = state.Pair.RemoteFile.LastModified;
				}
			}
			catch (Exception ex)
			{
				state.Task.Counter.RecordFailure(state.Pair.RelativePath, ex);
			}
			lock (ActiveTransfers.SyncRoot)
			{
				ActiveTransfers.Remove(result);
			}
			state.Task.Counter.Decrement();
		}
		catch (Exception ex3)
		{
			log.Error(ex3);
		}
		finally
		{
			Logger.ClearTag();
		}
	}

	/// <summary>
	/// Every outcome, including cancellation and StopOnError failures, removes the entry and
	/// releases one count, so this run's completion still arrives through the counter.
	/// </summary>
	private void OnUploaded(IAsyncResult result)
	{
		try
		{
			Logger.SetTag(logTag);
			TransferState state = (TransferState)result.AsyncState;
			try
			{
				log.Log(Level.ALL, "OnUploaded {0}", state.Pair);
				connection.EndUploadFile(result);
				state.Task.Results.AddResult(state.Pair, state.Action, successOrFailure: true, null);
			}
			catch (Exception ex)
			{
				state.Task.Results.AddResult(state.Pair, state.Action, successOrFailure: false, ex);
				state.Task.Counter.RecordFailure(state.Pair.RelativePath, ex);
				if (!(ex is FTPTaskCancelledException) && state.Task.Rules.StopOnError)
				{
					CancelActiveTransfers();
				}
			}
			lock (ActiveTransfers.SyncRoot)
			{
				ActiveTransfers.Remove(result);
			}
			state.Task.Counter.Decrement();
		}
		catch (Exception ex3)
		{
			log.Error(ex3);
		}
		finally
		{
			Logger.ClearTag();
		}
	}

	/// <summary>
	/// Same steps as OnUploaded for a remote delete: record the result, cancel the rest on a
	/// StopOnError failure, then remove the entry and release one count.
	/// </summary>
	private void OnDeleteFile(IAsyncResult result)
	{
		Logger.SetTag(logTag);
		try
		{
			TransferState state = (TransferState)result.AsyncState;
			try
			{
				log.Log(Level.ALL, "OnDeleteFile {0}", state.Pair);
				connection.EndDeleteFile(result);
				state.Task.Results.AddResult(state.Pair, state.Action, successOrFailure: true, null);
			}
			catch (Exception ex)
			{
				state.Task.Results.AddResult(state.Pair, state.Action, successOrFailure: false, ex);
				state.Task.Counter.RecordFailure(state.Pair.RelativePath, ex);
				if (!(ex is FTPTaskCancelledException) && state.Task.Rules.StopOnError)
				{
					CancelActiveTransfers();
				}
			}
			lock (ActiveTransfers.SyncRoot)
			{
				ActiveTransfers.Remove(result);
			}
			state.Task.Counter.Decrement();
		}
		catch (Exception ex3)
		{
			log.Error(ex3);
		}
		finally
		{
			Logger.ClearTag();
		}
	}

	/// <summary>
	/// The computed action is offered to the connection's OnSynchronizingFile handlers, and
	/// whatever Action they leave in the args is used.
	/// </summary>
	private FTPSyncFileAction GetSyncAction(FTPSyncRules rules, FTPFileSyncPair pair, bool timeIncludesSeconds)
	{
		FTPSyncFileEventArgs args = new FTPSyncFileEventArgs(rules, pair, DetermineAction(rules, pair, timeIncludesSeconds));
		connection.OnSynchronizingFile(args);
		return args.Action;
	}

	/// <summary>
	/// Uploading makes local the source and remote the target; downloading reverses them. The rules
	/// are tested in order: filter, absent source, TransferAlways, target present, target absent.
	/// </summary>
	private FTPSyncFileAction DetermineAction(FTPSyncRules rules, FTPFileSyncPair pair, bool timeIncludesSeconds)
	{
		// The filter is tested on whichever side exists, local first, and directory entries are
		// never filtered out.
		FTPFile file = ((pair.LocalFile != null) ? pair.LocalFile : pair.RemoteFile);
		FTPFile source = ((rules.Direction == TransferDirection.UPLOAD) ? pair.LocalFile : pair.RemoteFile);
		FTPFile target = ((rules.Direction == TransferDirection.DOWNLOAD) ? pair.LocalFile : pair.RemoteFile);
		bool sourceAbsent = source == null;
		bool targetAbsent = target == null;
		// These comparisons are false when either side is missing, so they matter only when both
		// sides exist.
		bool sourceNewer = !sourceAbsent && !targetAbsent && CompareTimes(source.LastModified, target.LastModified, timeIncludesSeconds) > 0;
		bool sameTime = !sourceAbsent && !targetAbsent && CompareTimes(source.LastModified, target.LastModified, timeIncludesSeconds) == 0;
		bool sizeDiffers = !sourceAbsent && !targetAbsent && source.Size != target.Size;
		FTPSyncFileAction transferAction = ((rules.Direction == TransferDirection.UPLOAD) ? FTPSyncFileAction.Upload : FTPSyncFileAction.Download);
		if (!file.Dir && !PassesFilter(rules, file))
		{
			log.Debug("Skipping since file-name filtered out: {0}", pair.RelativePath);
			return FTPSyncFileAction.None;
		}
		if (sourceAbsent && !targetAbsent)
		{
			if (rules.DeleteIfSourceAbsent)
			{
				log.Debug("Deleting target since source absent: {0}", pair.RelativePath);
				return (rules.Direction == TransferDirection.UPLOAD) ? FTPSyncFileAction.DeleteRemote : FTPSyncFileAction.DeleteLocal;
			}
			log.Debug("Skipping since source absent: {0}", pair.RelativePath);
			return FTPSyncFileAction.None;
		}
		if (rules.TransferAlways)
		{
			log.Debug("Transferring since TransferAlways: {0}", pair.RelativePath);
			return transferAction;
		}
		// Example, a download with TransferNewOnly and IgnoreDate off and equal sizes: remote
		// 10:05 against local 10:03 gives Download, equal times give None, and an older remote
		// gives None.
		if (sourceAbsent || !targetAbsent)
		{
			if (rules.TransferNewOnly)
			{
				log.Debug("Skipping since target present: {0}", pair.RelativePath);
				return FTPSyncFileAction.None;
			}
			if (sizeDiffers)
			{
				log.Debug("Transferring since target has different size: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.Size, pair.RemoteFile.Size);
				return transferAction;
			}
			if (rules.IgnoreDate)
			{
				log.Debug("Skipping since target has same size and ignoring dates: {0}", pair.RelativePath);
				return FTPSyncFileAction.None;
			}
			if (sourceNewer)
			{
				log.Debug("Transferring since target older: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.LastModified, pair.RemoteFile.LastModified);
				return transferAction;
			}
			if (sameTime)
			{
				log.Debug("Skipping since same date & size: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.LastModified, pair.RemoteFile.LastModified);
				return FTPSyncFileAction.None;
			}
			log.Debug("Skipping since source older: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.LastModified, pair.RemoteFile.LastModified);
			return FTPSyncFileAction.None;
		}
		// With the target missing, TransferMatchingOnly limits the run to entries already on both
		// sides.
		if (rules.TransferMatchingOnly)
		{
			log.Debug("Skipping since target absent and transferring matching only: {0}", pair.RelativePath);
			return FTPSyncFileAction.None;
		}
		log.Debug("Transferring since target absent: {0}", pair.RelativePath);
		return transferAction;
	}

	/// <summary>
	/// Callback filtering takes precedence; with pattern filters a file passes if any pattern
	/// matches when including, and fails if any pattern matches when excluding.
	/// </summary>
	private bool PassesFilter(FTPSyncRules rules, FTPFile file)
	{
		bool result;
		if (rules.FilterType == FTPFilterType.Callback)
		{
			result = rules.FilterCallback(file);
		}
		else if (rules.GetCompiledFilters() == null)
		{
			result = true;
		}
		else
		{
			// Example with IncludeFilesInFilter true and a pattern matching .txt: a.txt starts
			// false and flips to true, while b.log stays false; with it false, the same match
			// excludes a.txt.
			result = !rules.IncludeFilesInFilter;
			foreach (Regex filter in rules.GetCompiledFilters())
			{
				if (filter.IsMatch(file.Name))
				{
					result = rules.IncludeFilesInFilter;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Null, blank or "." returns the connection's current local directory as it is; otherwise a
	/// relative path is joined to it and made absolute.
	/// </summary>
	private string ResolveLocalDirectory(string currentDir, string dir)
	{
		if (dir == null || dir.Trim() == "" || dir == ".")
		{
			dir = currentDir;
		}
		else
		{
			if (!Path.IsPathRooted(dir) && currentDir != null)
			{
				dir = Path.Combine(currentDir, dir);
			}
			dir = Path.GetFullPath(dir);
		}
		return dir;
	}

	/// <summary>
	/// A missing local directory yields an empty listing rather than an error, so every remote
	/// entry pairs with no local file; without subdirectories, directory entries are dropped.
	/// </summary>
	private FTPFile[] GetLocalFileListing(ExFTPConnection taskConnection, string dir, bool includeSubdirectories)
	{
		log.Debug("GetLocalFileListing({0},{1})", dir, includeSubdirectories);
		FTPFile[] files = new FTPFile[0];
		if (Directory.Exists(dir))
		{
			files = taskConnection.RecursiveOperations.LocalDirDetails(dir, includeSubdirectories);
		}
		if (!includeSubdirectories)
		{
			ArrayList fileList = new ArrayList();
			foreach (FTPFile file in files)
			{
				if (!file.Dir)
				{
					fileList.Add(file);
				}
			}
			files = (FTPFile[])fileList.ToArray(typeof(FTPFile));
		}
		log.Debug("GetLocalFileListing()");
		return files;
	}

	/// <summary>
	/// Relative paths are appended to the current server directory, and the result ends in a slash.
	/// Example: current /home and dir data give /home/data/.
	/// </summary>
	private string ResolveServerDirectory(string currentDir, string dir)
	{
		if (dir == null || dir.Trim() == "" || dir == ".")
		{
			dir = currentDir;
		}
		else if (!dir.StartsWith("/"))
		{
			dir = AppendSlash(currentDir) + dir;
		}
		dir = AppendSlash(dir);
		return dir;
	}

	/// <summary>
	/// Adding a slash to both sides makes the test match whole segments: a failed a covers a and
	/// a/x but not ab. The first match is returned, or null if there is none.
	/// </summary>
	private string FindFailedParent(string path, IEnumerable failedPaths)
	{
		foreach (string failedPath in failedPaths)
		{
			if ((path + "/").StartsWith(failedPath + "/"))
			{
				return failedPath;
			}
		}
		return null;
	}

	/// <summary>
	/// Drops any name ending in a dot, which covers . and .. entries, and also drops directories
	/// when subdirectories are excluded.
	/// </summary>
	private FTPFile[] FilterDotDirectories(bool includeSubdirectories, FTPFile[] files)
	{
		ArrayList fileList = new ArrayList();
		foreach (FTPFile file in files)
		{
			if (!file.Name.EndsWith(".") && !file.Name.EndsWith("..") && (includeSubdirectories || !file.Dir))
			{
				fileList.Add(file);
			}
			else
			{
				log.Debug("Filtered out dot dir {0}", file.Name);
			}
		}
		return (FTPFile[])fileList.ToArray(typeof(FTPFile));
	}

	/// <summary>
	/// Without seconds, both times are cut to the minute before comparing. Example: 10:05:59 equals
	/// 10:05:01, and 10:06:00 is later than 10:05:59.
	/// </summary>
	private int CompareTimes(DateTime first, DateTime second, bool includeSeconds)
	{
		if (!includeSeconds)
		{
			DateTime firstTime = new DateTime(first.Year, first.Month, first.Day, first.Hour, first.Minute, 0);
			DateTime secondTime = new DateTime(second.Year, second.Month, second.Day, second.Hour, second.Minute, 0);
			if (!(firstTime < secondTime))
			{
				if (!(firstTime > secondTime))
				{
					return 0;
				}
				return 1;
			}
			return -1;
		}
		return DateTime.Compare(first, second);
	}

	private string AppendSlash(string path)
	{
		return (!path.EndsWith("/")) ? (path + "/") : path;
	}

	/// <summary>
	/// Resolves relativePath under localDir and throws IOException unless the result is localDir or
	/// lies below it; the prefix test is ordinal, so case counts. Example: base C:\data with
	/// ..\x.txt resolves to C:\x.txt and is rejected.
	/// </summary>
	private string CombineLocalPath(string localDir, string relativePath)
	{
		string basePath = Path.GetFullPath(localDir);
		string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
		string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : (basePath + Path.DirectorySeparatorChar);
		if (fullPath != basePath && !fullPath.StartsWith(prefix, StringComparison.Ordinal))
		{
			throw new IOException("Path '" + relativePath + "' lies outside the local directory " + basePath);
		}
		return fullPath;
	}
}
