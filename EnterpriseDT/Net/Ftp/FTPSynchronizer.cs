using System;
using System.Threading;
using System.IO;
using System.Collections;

using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Class to handle location synchronization
	/// </summary>
	internal class FTPSynchronizer
	{
		ILogTag logTag;
		Logger log = Logger.GetLogger("FTPSynchronizer");

		ExFTPConnection ftp = null;
		bool cancel = false;
		object cancelMutex = new object();
		public ArrayList allSyncTasks = new ArrayList();
		private FTPSemaphore semaphore = new FTPSemaphore(1);

		/// <summary>
		/// FTPSynchronizer constructor
		/// </summary>
		public FTPSynchronizer(ExFTPConnection ftp, ILogTag logTag)
		{
			this.ftp = ftp;
			this.logTag = logTag;
		}

		/// <summary>
		/// Get/Set the LogTag
		/// </summary>
		public ILogTag LogTag
		{
			get
			{
				return logTag;
			}

			set
			{
				logTag = value;
			}
		}

		/// <summary>
		/// Begin asynchronous synchronization of directories.
		/// </summary>
		public IAsyncResult BeginSynchronize(FTPSyncRules syncRules, string localDirectory, string serverDirectory, AsyncCallback callback, object state)
		{
			log.Info("Synchronize " + localDirectory + " with " + serverDirectory);

			if (syncRules.FilterType == FTPFilterType.Callback && syncRules.FilterCallback == null)
				throw new ArgumentNullException("SyncRules.FilterCallback");

			if (localDirectory == null)
			{
				throw new ArgumentNullException("localDirectory");
			}

			if (serverDirectory == null)
			{
				throw new ArgumentNullException("serverDirectory");
			}

			// Cancel from an earlier run leaves this flag set. It is reset here so that
			// MatchDirectories does not abort the new run at once.
			cancel = false;      
			SyncTask syncTask = new SyncTask(this, ftp, callback, state, 
				MethodIdentifier.Synchronize, new object[]{ syncRules, localDirectory, serverDirectory });
			syncTask.syncRules = syncRules;     

			// Make sure the local and server working directories are absolute
			syncTask.localDirectory = GetLocalDirectory(ftp.LocalDirectory, localDirectory);
			syncTask.serverDirectory = GetServerDirectory(ftp.ServerDirectory, serverDirectory);

			log.Debug("Local directory: " + syncTask.localDirectory + ", Server directory: " + syncTask.serverDirectory);

			// Initialize the results
			syncTask.results = new FTPSyncResults();

			// Create a counter that represents the number of outstanding async download/upload/delete operations.
			// We'll use this to raise the callback once all operations have completed 
			syncTask.transferCounter = new TransferCounter(new AsyncCallback(OnAllTransfersComplete), syncTask);

			// Fire the main background thread (in a thread pool)
			ThreadPool.QueueUserWorkItem(delegate(object s) 
			{
				try
				{
					Logger.SetTag(LogTag);		
					// This waits with a zero timeout. Complete releases the semaphore on every
					// finishing path, so a failed wait here still ends in a Release.
					semaphore.WaitOne(0);

					// An upload that transfers always needs no server listing. An empty remote
					// array makes every local file a missing-target pair.
					if (syncRules.Direction == TransferDirection.UPLOAD && syncRules.TransferAlways)
					{
						// We've been asked to upload everything regardless of whether it exists on the target - just fire	
						// the synchronization straight away, no existence check needed
						BeginSynchronize(syncTask, new FTPFile[0]);
					}
					else
					{
						// First check that the server directory exists
						ftp.BeginDirectoryExists(syncTask.serverDirectory, new AsyncCallback(OnDirectoryExists), syncTask);
					}
				}
				catch (Exception ex)
				{
					log.Error(ex);
					try
					{
						syncTask.Connection.TaskProcessor.HandleTaskException(syncTask, ex);
						Complete(syncTask, syncTask.Connection);
					}
					catch (Exception ex2) { log.Error(ex2); }
				}
				finally
				{
					Logger.ClearTag();
				}
			});

			return syncTask;
		}

		/// <summary>
		/// Complete an asynchronous synchronization
		/// </summary>
		public FTPSyncResults EndSynchronize(IAsyncResult asyncResult)
		{
			ftp.CheckAsyncResult(asyncResult, new MethodIdentifier[] { MethodIdentifier.Synchronize });
			return (FTPSyncResults) ((FTPTask)asyncResult).ReturnValue;
		}

		/// <summary>
		/// Equivalent synchronous version of BeginSynchronize/EndSynchronize
		/// </summary>
		[MethodIdentifier(MethodIdentifier.Synchronize, typeof(FTPSyncRules), typeof(string), typeof(string))]
		public FTPSyncResults Synchronize(FTPSyncRules rules, string localDirectory, string serverDirectory)
		{
			return EndSynchronize(BeginSynchronize(rules, localDirectory, serverDirectory, null, null));
		}

		/// <summary>
		/// Cancel all active synchronization threads
		/// </summary>
		public void Cancel()
		{
			lock (cancelMutex)
			{
				cancel = true;
				CancelTasks();
			}
		}

		private void CancelTasks()
		{
			// Cancel all individual spawned transfer threads
			if (allSyncTasks != null)
			{
				lock (allSyncTasks.SyncRoot)
				{
					log.Debug("Cancelling {0} tasks", allSyncTasks.Count);
					FTPTask[] tasks = (FTPTask[]) allSyncTasks.ToArray(typeof(FTPTask));
					allSyncTasks.Clear();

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
		}			

		private void OnDirectoryExists(IAsyncResult res)
		{
			Logger.SetTag(logTag);

			SyncTask syncTask = (SyncTask) res.AsyncState;
			ExFTPConnection connection = syncTask.Connection;

			try
			{
				// Check whether the directory exists
				bool dirExists = connection.EndDirectoryExists(res);
				if (dirExists)
				{
					// OK , dir exists, get server file listing
					log.Debug("Remote directory exists - get listing");

					// Only when FilterOnServer is set is the name filter sent to the server.
					// Otherwise the full listing comes back and ShouldIncludeFile filters it
					// locally.
					string filterOnServer = syncTask.syncRules.FilterOnServer ? syncTask.syncRules.FileNameFilter : null;
					// Without StopOnError, per-directory listing failures are collected in
					// dirExceptions instead of failing the whole listing. They are then passed
					// into the results.
					if (syncTask.syncRules.StopOnError)
						connection.BeginGetFileInfos(syncTask.serverDirectory, filterOnServer, syncTask.syncRules.IncludeSubdirectories, new AsyncCallback(OnGetFileInfos), syncTask);
					else
						connection.BeginGetFileInfos(syncTask.serverDirectory, filterOnServer, syncTask.syncRules.IncludeSubdirectories, syncTask.dirExceptions, new AsyncCallback(OnGetFileInfos), syncTask);
				}
				else
				{
					// No such dir          
					log.Debug("Remote directory does not exist");
					// A missing server directory means an empty remote side, so every local file
					// is treated as having no target.
					BeginSynchronize(syncTask, new FTPFile[0]);
				}
			}
			catch (Exception ex)
			{
				try
				{
					// A listing failure cancels every outstanding transfer before the task is
					// completed with the exception.
					Cancel();
					connection.TaskProcessor.HandleTaskException(syncTask, ex);
					Complete(syncTask, connection);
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

		private void Complete(SyncTask syncTask, ExFTPConnection connection)
		{
			connection.TaskProcessor.CompleteTask(syncTask, connection);
			semaphore.Release();
		}

		private void OnGetFileInfos(IAsyncResult res)
		{
			try
			{
				Logger.SetTag(logTag);

				SyncTask syncTask = (SyncTask) res.AsyncState;
				ExFTPConnection connection = syncTask.Connection;

				try
				{
					// Now we have the list of server files, fire the synchronization thread           
					FTPFile[] remoteFiles = syncTask.Connection.EndGetFileInfos(res);

					log.Debug("OnGetFileInfos: " + remoteFiles.Length + " remote files");

					syncTask.results.AddDirectories(remoteFiles, syncTask.serverDirectory, syncTask.dirExceptions);

					BeginSynchronize(syncTask, remoteFiles);
				}
				catch (Exception ex)
				{
					try
					{
						Cancel();
						connection.TaskProcessor.HandleTaskException(syncTask, ex);
						Complete(syncTask, connection);
					}
					catch (Exception ex2) { log.Error(ex2); }
				}
			}
			catch (Exception ex) { log.Error(ex); }
			finally
			{
				Logger.ClearTag();
			}
		}

		private void BeginSynchronize(SyncTask syncTask, FTPFile[] remoteFiles)
		{
			// Synchronize does blocking local I/O and directory creation. Running it on a pool
			// thread keeps the listing callback from doing that work.
			ThreadPool.QueueUserWorkItem(delegate(object state) 
			{
				try
				{
					Logger.SetTag(LogTag);
					Synchronize(syncTask, remoteFiles);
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
		/// The core synchronization routine - runs in a thread-pool
		/// </summary>
		private void Synchronize(SyncTask syncTask, FTPFile[] remoteFiles)
		{
			log.Debug("Synchronize() - entry");

			ExFTPConnection connection = syncTask.Connection;
			try
			{
				// Holder for the synchronized pairs
				ArrayList syncPairs = new ArrayList();
				ArrayList remoteDirs = new ArrayList();

				// Get the local file listing
				FTPFile[] localFiles = GetLocalFileListing(connection, syncTask.localDirectory, syncTask.syncRules.IncludeSubdirectories);

				// Build up the collection of local/remote pairs 
				Hashtable actions = MatchDirectories(syncTask, localFiles, remoteFiles, syncPairs, remoteDirs);

				// OnSynchronizing can veto the run. A vetoed run still raises OnSynchronized, with
				// the cancelled flag true, and completes the task.
				if (connection.OnSynchronizing(syncTask.localDirectory, syncTask.serverDirectory))	
				{
					// before we continue, create any directories that don't already exist
					Hashtable failedDirs = new Hashtable();
					// Folders must exist before any transfer is queued. Failures recorded in
					// failedDirs make SynchronizeFiles skip the files beneath them.
					CreateDirectoryTree(connection, syncTask, remoteDirs, actions, failedDirs);

					// Now we sync the files by executing the optimal list of uploads & deletions
					SynchronizeFiles(syncTask, syncPairs, actions, failedDirs);
				}
				else
				{
					connection.OnSynchronized(syncTask.localDirectory, syncTask.serverDirectory, true, syncTask.Exception, syncTask.results);
					Complete(syncTask, connection);
				}
			}
			catch (Exception ex)
			{
				try
				{
					Cancel();
					connection.TaskProcessor.HandleTaskException(syncTask, ex);
					Complete(syncTask, connection);
				}
				catch (Exception ex2) { log.Error(ex2); }
			}
			finally
			{
				log.Debug("Synchronize() - exit");
			}
		}

		private void OnAllTransfersComplete(IAsyncResult res)
		{
			try
			{
				Logger.SetTag(logTag);

				SyncTask syncTask = (SyncTask) res;
				ExFTPConnection connection = syncTask.Connection;

				if (syncTask.results.FailureCount > 0)
				{
					string message = string.Format("{0} out of {1} transfers failed", syncTask.results.FailureCount, syncTask.results.TotalCount);
					syncTask.Exception = new FTPSyncException(message, syncTask.results);
				}

				connection.OnSynchronized (syncTask.localDirectory, syncTask.serverDirectory, cancel, syncTask.Exception, syncTask.results);
				Complete(syncTask, connection);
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

		private Hashtable MatchDirectories(SyncTask syncTask, FTPFile[] localFiles, FTPFile[] remoteFiles, ArrayList syncPairs, ArrayList remoteDirs)
		{
			log.Debug("MatchDirectories() - entry");

			if (remoteFiles.Length != 0)
			{
				// Filter out "." and ".." 
				remoteFiles = FilterOutDotDirs(syncTask.syncRules.IncludeSubdirectories, remoteFiles);
			}

			MatchFiles (syncTask.localDirectory, localFiles, syncTask.serverDirectory, remoteFiles, syncPairs, remoteDirs);

			// Iterate over each pair and work out what should be synchronized
			Hashtable actions = new Hashtable();
			foreach (FTPFileSyncPair pair in syncPairs)
			{
				lock(cancelMutex)
				{
					// Cancellation is checked per pair, so a Cancel during matching stops the run
					// before any folder or transfer is started.
					if (cancel)
						throw new FTPTransferCancelledException("Synchronize operation cancelled.", 0);
				}
            
				// Determine what action to take on this file from the filter rules 
				actions[pair] = GetFileAction(syncTask.syncRules, pair, syncTask.Connection.TimeIncludesSeconds);        
			}

			log.Debug("MatchDirectories() - exit");
			return actions;
		}

		/// <summary>
		/// Match up remote files with the corresponding local one, forming a collection of file pairs.
		/// Extract a collection of remote dirnames too
		/// </summary>
		private void MatchFiles(string localDir, FTPFile[] localFileArray, string remoteDir, FTPFile[] remoteFileArray, ArrayList pairs, ArrayList remoteDirs)
		{
			// Create a dictionary of all the local & remote files, keyed on relative filename
			Hashtable localFileMap = new Hashtable();
			ArrayList localDirs = new ArrayList();
			// Local listings use "\" and remote listings use "/". Both roots get their own
			// trailing separator so the stripped relative paths line up. For example,
			// "C:\d\sub\f.txt" and "/d/sub/f.txt" both map to "sub/f.txt".
			if (!localDir.EndsWith("\\"))
				localDir += "\\";
			MapFiles(localDir, localFileArray, localFileMap, localDirs);

			Hashtable remoteFileMap = new Hashtable();
			remoteDir = TrailingSlash(remoteDir);
			MapFiles(remoteDir, remoteFileArray, remoteFileMap, remoteDirs);

			// Move matched local/remote entries over to a collection of pairs 
			foreach (String key in localFileMap.Keys)
			{
				// Local keys go first, so each matched name yields one pair holding both sides.
				// Only names left in remoteFileMap afterwards become remote-only pairs.
				pairs.Add(new FTPFileSyncPair(key, (FTPFile) localFileMap[key], (FTPFile) remoteFileMap[key]));
				remoteFileMap.Remove(key);// No longer need to track this, since it's already matched
			}      

			foreach (String key in remoteFileMap.Keys)
			{
				// Unmatched remote files (these are ones that don't exist locally)
				pairs.Add(new FTPFileSyncPair(key, null, (FTPFile) remoteFileMap[key]));
			}

			// Sort the array
			pairs.Sort();

			if (log.IsEnabledFor(Level.ALL))
			{
				log.Log(Level.ALL, "Pairs:");
				foreach (FTPFileSyncPair pair in pairs)
					log.Log(Level.ALL, "  {0}: {1} <-> {2}", pair.RelativePath, pair.LocalFile == null ? "(none)" : pair.LocalFile.Path, pair.RemoteFile == null ? "(none)" : pair.RemoteFile.Path);
			}
		}

		private void MapFiles(string rootDir, FTPFile[] fileArray, Hashtable fileMap, ArrayList dirs)
		{
			if (fileArray != null)
			{
				foreach (FTPFile ftpFile in fileArray)
				{
					string relPath = ftpFile.Path;
					// A path outside rootDir keeps its full text as its key and so can never match
					// the other side.
					if (relPath.StartsWith(rootDir))
						relPath = relPath.Substring(rootDir.Length);
					relPath = relPath.Replace("\\", "/");

					fileMap[relPath] = ftpFile;

					if (ftpFile.Dir)
					{
						// The full remote path is recorded, which is the form CreateRemoteDir
						// later tests against its cache of existing directories.
						dirs.Add(ftpFile.Path);
						MapFiles(rootDir, ftpFile.Children, fileMap, dirs);
					}
				}
			}
		}

		/// <summary>
		/// Create all directories on the client side and server side 
		/// </summary>
		private void CreateDirectoryTree(ExFTPConnection connection, SyncTask syncTask, ArrayList remoteDirs, Hashtable actions, Hashtable failedDirs)
		{
			log.Debug("CreateDirectoryTree - entry");

			// Save the server directory, since we'll be cd'ing about a bit
			string initialServerDir = connection.ServerDirectory;

			try
			{
				foreach (FTPFileSyncPair pair in actions.Keys)
				{
					FTPSyncFileAction action = (FTPSyncFileAction) actions[pair];

					string localPath;String remotePath;string remoteDir;string pairPath;
					switch (action)
					{
						case FTPSyncFileAction.Download:
							localPath = Path.Combine(syncTask.localDirectory, pair.RelativePath.Replace("/", "\\"));
							try
							{								
								CheckLocalPath(syncTask.localDirectory, localPath);
								CreateLocalDir(Path.GetDirectoryName(localPath));
							}
							catch (Exception ex)
							{
								// Record directory as failed so long as we're not stopping at errors. If we are stopping at errors
								// we'll throw an exception later in SynchronizeFiles
								if (syncTask.syncRules.StopOnError)
									throw;
								log.Error("Error while creating {0}", ex, localPath);
								failedDirs[pair.RelativePath] = ex;
							}
							break;
						case FTPSyncFileAction.Upload:
							remotePath = syncTask.serverDirectory + pair.RelativePath;
							// For a file, the part after the last "/" is cut off. For example,
							// "/srv/a/b.txt" gives "/srv/a/".
							remoteDir = pair.LocalFile.Dir ? remotePath : remotePath.Substring(0, remotePath.LastIndexOf("/") + 1);
							// This is a bit wrong, what we're trying to calculate here is the equivalent server relative path for a local remote.
							// What this does is strip off the last part of the path if it's a local file, but assumes the whole bally lot is a directory
							// if deleting a local file. Not precisely accurate, but it will work with failedDirs - all we ask on any invokation is "is this directory
							// or its ascendant known to have failed"
							pairPath = pair.LocalFile.Dir ? pair.RelativePath : pair.RelativePath.Substring(0, pair.RelativePath.LastIndexOf("/") + 1);
							try 
							{								
								if (FindPathInList(pairPath, failedDirs.Keys) == null)
									CreateRemoteDir(connection, remoteDir, remoteDirs, failedDirs, syncTask.serverDirectory);
							}
							catch (Exception ex)
							{
								// Record directory as failed so long as we're not stopping at errors. If we are stopping at errors
								// we'll throw an exception later in SynchronizeFiles
								if (syncTask.syncRules.StopOnError)
									throw;
								log.Error("Error while creating {0}", ex, pairPath);
								failedDirs[pairPath] = ex;
							}
							break;
					}
				}
			}
			finally
			{
				// Restore initial server dir
				connection.ServerDirectory = initialServerDir;
			}

			log.Debug("CreateDirectoryTree - exit");
		}

		private void CreateLocalDir(string dirPath)
		{
			if (!Directory.Exists(dirPath))
			{
				// Create parent
				CreateLocalDir(Path.GetDirectoryName(dirPath));

				// Create this dir
				log.Debug("Creating local directory {0}", dirPath);
				Directory.CreateDirectory(dirPath);
			}
			else
				log.Debug("Local directory {0} exists", dirPath);
		}

		private void CreateRemoteDir(ExFTPConnection connection, string dirPath, ArrayList existingDirs, Hashtable failedDirs, string rootDir)
		{
			// We cache remote dirs that we've created already to cut down on the number of round-trips to the server
			// required to check existence. 
			// First normalize the path names to contain no trailing slashes (root is exceptional - set to "")
			if (dirPath.Length > 1 && dirPath.EndsWith("/"))
				dirPath = dirPath.Substring(0, dirPath.Length - 1);
			if (rootDir.Length > 1 && rootDir.EndsWith("/"))
				rootDir = rootDir.Substring(0, rootDir.Length - 1);

			log.Debug("CreateRemoteDir(dirPath={0}, rootDir={1})", dirPath, rootDir);
			if (!existingDirs.Contains(dirPath))
			{
				// Not cached, we have to create
				log.Debug("Remote dir {0} not cached", dirPath);
				// The base folder is only created if it is missing, since many servers refuse to
				// create the working directory again.
				if (dirPath == rootDir)
				{
					// Create base directory
					// If the base directory equals the remote working directory we must
					// avoid trying to create it, since many ftp servers to not permit this
					if (!connection.DirectoryExists(rootDir))
					{
						log.Debug("Creating remote base directory {0}", rootDir);
						connection.CreateDirectory(rootDir);
					}
				}
				else
				{
					// Creating subdirectory; traverses directory structure from the top down
					if (dirPath.LastIndexOf("/") > 0)
					{
						string parentPath = dirPath.Substring(0, dirPath.LastIndexOf("/"));
						CreateRemoteDir(connection, parentPath, existingDirs, failedDirs, rootDir);
					}

					if (!connection.DirectoryExists(dirPath))
					{
						log.Debug("Creating remote directory {0}", dirPath);
						connection.CreateDirectory(dirPath);
					}
				}

				// Add to cache so we don't have to create this particular dir again
				existingDirs.Add(dirPath);
			}
			else
			{
				// Cached
				log.Debug("Remote dir {0} already cached", dirPath);
			}
		}

		/// <summary>
		/// Interrogate all the files and act on any file that needs synchronization
		/// </summary>
		private void SynchronizeFiles(SyncTask syncTask, ArrayList syncPairs, Hashtable actions, Hashtable failedDirs)
		{
			log.Debug("SynchronizeFiles() - entry");

			// Send upload/download/delete events
			syncTask.transferCounter.Increment();
			foreach (FTPFileSyncPair pair in syncPairs)
			{
				FTPSyncFileAction action = (FTPSyncFileAction) actions[pair];

				// First check if this file or transfer target has a failed creation
				string failedPath = FindPathInList(pair.RelativePath, failedDirs.Keys);
				// A pair under a folder that failed to be created is recorded as failed with that
				// folder's exception, and no transfer is attempted.
				if (failedPath != null)
				{
					// Skip since creation of required dir failed
					log.Debug("Skipping {0} since creation of parent directory failed", pair.RelativePath);
					syncTask.results.AddAction(pair, action, false, (Exception) failedDirs[failedPath]);
					continue;
				}

				log.Debug("Applying action {0} to {1} <=> {2}", action, pair.LocalFile == null ? "null" : pair.LocalFile.Path, pair.RemoteFile == null ? "null" : pair.RemoteFile.Path);
				try
				{
					switch (action)
					{
						case FTPSyncFileAction.DeleteLocal:
							// Don't attempt to delete directories that are non-empty, that will cause exceptions!
							if (!pair.LocalFile.Dir)
							{
								File.Delete(pair.LocalFile.Path);
								syncTask.results.AddAction(pair, action, true, null);
								log.Debug ("DeleteLocalFile {0} {1}", syncTask.localDirectory, pair);
							}
							break;
						case FTPSyncFileAction.DeleteRemote:
							// Don't attempt to delete directories that are non-empty, that will cause exceptions!
							if (!pair.RemoteFile.Dir)
								DeleteRemoteFile(syncTask, pair, action);            
							break;
						case FTPSyncFileAction.Download:
							if (!pair.RemoteFile.Dir)
								DownloadFile(syncTask, pair, action);
							break;
						case FTPSyncFileAction.Upload:
							if (!pair.LocalFile.Dir)	
								UploadFile(syncTask, pair, action);
							break;
					}
				}
				catch (Exception ex)
				{
					syncTask.results.AddAction(pair, action, false, ex);
					// Under StopOnError, the first synchronous failure aborts the loop. The outer
					// handler in Synchronize then cancels the tasks and completes.
					if (syncTask.syncRules.StopOnError)
						throw;
				}
			}

			// Release the count held during the loop. If no operations are outstanding, this invokes the callback now - otherwise it'll be called by the last ending
			// operation
			syncTask.transferCounter.Decrement();

			log.Debug("SynchronizeFiles() - exit");
		}     

		private void DownloadFile(SyncTask syncTask, FTPFileSyncPair pair, FTPSyncFileAction action)
		{
			log.Debug ("DownloadFile {0} {1}", syncTask.localDirectory, pair);

			string localPath = Path.Combine(syncTask.localDirectory, pair.RelativePath);
			// Rejects a relative path that resolves outside the local folder before any download
			// starts.
			CheckLocalPath(syncTask.localDirectory, localPath);
			// The counter is raised before the async call, so a transfer that finishes at once
			// cannot drive the count to zero early.
			syncTask.transferCounter.Increment();

			ExFTPConnection connection = syncTask.Connection;
			IAsyncResult res = connection.BeginDownloadFile(localPath, pair.RemoteFile.Path, new AsyncCallback(OnDownloaded), new TransferState(syncTask, pair, action));

			lock (allSyncTasks.SyncRoot)
			{
				allSyncTasks.Add(res);
			}
		}

		private void UploadFile(SyncTask syncTask, FTPFileSyncPair pair, FTPSyncFileAction action)
		{
			log.Debug ("UploadFile {0} {1}", syncTask.serverDirectory, pair);

			string remotePath = TrailingSlash(syncTask.serverDirectory) + pair.RelativePath;
			syncTask.transferCounter.Increment();

			ExFTPConnection connection = syncTask.Connection;
			IAsyncResult res = connection.BeginUploadFile(pair.LocalFile.Path, remotePath, new AsyncCallback(OnUploaded), new TransferState(syncTask, pair, action));

			lock (allSyncTasks.SyncRoot)
			{
				allSyncTasks.Add(res);
			}
		}

		private void DeleteRemoteFile(SyncTask syncTask, FTPFileSyncPair pair, FTPSyncFileAction action)
		{
			log.Debug("DeleteRemoteFile {0} {1}", syncTask.serverDirectory, pair);

			string remotePath = TrailingSlash(syncTask.serverDirectory) + pair.RelativePath;
			syncTask.transferCounter.Increment();

			ExFTPConnection connection = syncTask.Connection;
			IAsyncResult res = connection.BeginDeleteFile(remotePath, new AsyncCallback(OnDeleteFile), new TransferState(syncTask, pair, action));

			lock (allSyncTasks.SyncRoot)
			{
				allSyncTasks.Add(res);
			}
		}

		class TransferState
		{
			public SyncTask syncTask;
			public FTPFileSyncPair pair;
			public FTPSyncFileAction action;

			public TransferState(SyncTask syncTask, FTPFileSyncPair pair, FTPSyncFileAction action)
			{
				this.syncTask = syncTask;
				this.pair = pair;
				this.action = action;
			}
		}

		void OnDownloaded(IAsyncResult res)
		{
			try
			{
				Logger.SetTag(logTag);

				TransferState transferState = (TransferState) res.AsyncState;
				log.Log(Level.ALL, "OnDownloaded {0}", transferState.pair);
				try
				{
					ftp.EndDownloadFile(res);
					transferState.syncTask.results.AddAction(transferState.pair, transferState.action, true, null);
				}
				catch (Exception ex)
				{
					transferState.syncTask.results.AddAction(transferState.pair, transferState.action, false, ex);
					transferState.syncTask.transferCounter.AddException(transferState.pair.RemoteFile.Path, ex);
					// Under StopOnError, a real download failure cancels the rest and completes
					// straight away, without decrementing. A cancelled task under StopOnError only
					// returns.
					if (!(ex is FTPTaskCancelledException) && transferState.syncTask.syncRules.StopOnError)
					{
						CancelTasks();
						OnAllTransfersComplete(transferState.syncTask);
					}
					else if (!transferState.syncTask.syncRules.StopOnError)
					{
						lock (allSyncTasks.SyncRoot)
						{
							allSyncTasks.Remove(res);
						}
						transferState.syncTask.transferCounter.Decrement();
					}
					return;
				}
				try
				{
					// Setting the write time to the server's LastModified stops the next run from
					// seeing the local copy as newer. A failure here is recorded but does not fail
					// the download.
					if (transferState.syncTask.syncRules.SyncLocalDateAfterDownload)
					{
						FileInfo fi = new FileInfo(Path.Combine(transferState.syncTask.localDirectory, transferState.pair.RelativePath));
						fi.LastWriteTime = transferState.pair.RemoteFile.LastModified;
					}
				}
				catch (Exception ex)
				{
					transferState.syncTask.transferCounter.AddException(transferState.pair.RelativePath, ex);
				}

				// Success - remove from list of tasks and decrement transfer counter             
				lock (allSyncTasks.SyncRoot)
				{
					allSyncTasks.Remove(res);
				}
				transferState.syncTask.transferCounter.Decrement();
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

		private void OnUploaded(IAsyncResult res)
		{
			try
			{
				Logger.SetTag(logTag);

				TransferState transferState = (TransferState) res.AsyncState;
				try
				{
					log.Log(Level.ALL, "OnUploaded {0}", transferState.pair);
					ftp.EndUploadFile(res);
					transferState.syncTask.results.AddAction(transferState.pair, transferState.action, true, null);
				}
				catch (Exception ex)
				{
					transferState.syncTask.results.AddAction(transferState.pair, transferState.action, false, ex);
					transferState.syncTask.transferCounter.AddException(transferState.pair.RelativePath, ex);
					if (!(ex is FTPTaskCancelledException) && transferState.syncTask.syncRules.StopOnError)
					{
						CancelTasks();
					}					
				}

				lock (allSyncTasks.SyncRoot)
				{
					allSyncTasks.Remove(res);
				}

				transferState.syncTask.transferCounter.Decrement();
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

		private void OnDeleteFile(IAsyncResult res)
		{
			Logger.SetTag(logTag);

			try
			{
				TransferState transferState = (TransferState) res.AsyncState;
				try
				{
					log.Log(Level.ALL, "OnDeleteFile {0}", transferState.pair);
					ftp.EndDeleteFile(res);
					transferState.syncTask.results.AddAction(transferState.pair, transferState.action, true, null);
				}
				catch (Exception ex)
				{					
					transferState.syncTask.results.AddAction(transferState.pair, transferState.action, false, ex);
					transferState.syncTask.transferCounter.AddException(transferState.pair.RelativePath, ex);
					if (!(ex is FTPTaskCancelledException) && transferState.syncTask.syncRules.StopOnError)
						CancelTasks();
				}

				lock (allSyncTasks.SyncRoot)
				{
					allSyncTasks.Remove(res);
				}

				transferState.syncTask.transferCounter.Decrement();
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
		/// Invoke the user's callback to get the required action
		/// </summary>
		private FTPSyncFileAction GetFileAction(FTPSyncRules syncRules, FTPFileSyncPair pair, bool timeIncludesSeconds)
		{
			// Calc default action first
			FTPSyncFileEventArgs args = new FTPSyncFileEventArgs(
				syncRules, pair,
				GetDefaultFileAction(syncRules, pair, timeIncludesSeconds)
				);

			// Now allow user code to intervene            
			ftp.OnSynchronizingFile(args);

			// Return user's override if it's supplied one
			return args.Action;
		}

		/// <summary>
		/// Our implementation of the default action
		/// </summary>
		private FTPSyncFileAction GetDefaultFileAction(FTPSyncRules syncRules, FTPFileSyncPair pair, bool timeIncludesSeconds)
		{
			// Pairs always have at least one side, so file is never null. The local side is
			// preferred, so the name filter and the Dir test follow the local entry when both
			// exist.
			FTPFile file = (pair.LocalFile != null ? pair.LocalFile : pair.RemoteFile);
			string filename = file.Name;

			// Source and target come from Direction alone. A Direction other than UPLOAD or
			// DOWNLOAD makes the remote file both source and target, so sourceNewer and
			// sizeChanged stay false.
			FTPFile sourceFile = syncRules.Direction == TransferDirection.UPLOAD ? pair.LocalFile : pair.RemoteFile;
			FTPFile targetFile = syncRules.Direction == TransferDirection.DOWNLOAD ? pair.LocalFile : pair.RemoteFile;

			bool sourceAbsent = sourceFile == null;
			bool targetAbsent = targetFile == null;

			bool sourceNewer = !sourceAbsent && !targetAbsent && CompareDates(sourceFile.LastModified, targetFile.LastModified, timeIncludesSeconds) > 0;
			bool sameDate = !sourceAbsent && !targetAbsent && CompareDates(sourceFile.LastModified, targetFile.LastModified, timeIncludesSeconds) == 0;
			bool sizeChanged = !sourceAbsent && !targetAbsent && sourceFile.Size != targetFile.Size;
			FTPSyncFileAction transferAction = syncRules.Direction == TransferDirection.UPLOAD ? FTPSyncFileAction.Upload : FTPSyncFileAction.Download;

			// Directories bypass the name filter, so their folders can still be created and their
			// children still matched.
			if (!file.Dir && !ShouldIncludeFile(syncRules, file))
			{
				log.Debug("Skipping since file-name filtered out: {0}", pair.RelativePath);
				return FTPSyncFileAction.None;
			}
			else if (sourceAbsent && !targetAbsent)
			{
				// Source missing
				if (syncRules.DeleteIfSourceAbsent)
				{
					log.Debug("Deleting target since source absent: {0}", pair.RelativePath);
					return syncRules.Direction == TransferDirection.UPLOAD ? FTPSyncFileAction.DeleteRemote : FTPSyncFileAction.DeleteLocal;
				}
				else
				{
					log.Debug("Skipping since source absent: {0}", pair.RelativePath);
					return FTPSyncFileAction.None;
				}
			}
			else if (syncRules.TransferAlways)
			{
				// Source & destination exist, just do the transfer always
				log.Debug("Transferring since TransferAlways: {0}", pair.RelativePath);
				return transferAction;
			}
			else if (!sourceAbsent && targetAbsent)
			{
				// target missing
				if (syncRules.TransferMatchingOnly)
				{
					log.Debug("Skipping since target absent and transferring matching only: {0}", pair.RelativePath);
					return FTPSyncFileAction.None;
				}
				else
				{
					log.Debug("Transferring since target absent: {0}", pair.RelativePath);
					return transferAction;
				}
			}
			// Both exist
			else if (syncRules.TransferNewOnly)
			{
				// target exists, not transferring newer only
				log.Debug("Skipping since target present: {0}", pair.RelativePath);
				return FTPSyncFileAction.None;
			}
			else if (sizeChanged)
			{
				// If size has changed always transfer
				log.Debug("Transferring since target has different size: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.Size, pair.RemoteFile.Size);
				return transferAction;
			}
			else if (syncRules.IgnoreDate)
			{
				log.Debug("Skipping since target has same size and ignoring dates: {0}", pair.RelativePath);
				return FTPSyncFileAction.None;
			}
			else if (sourceNewer)
			{
				log.Debug("Transferring since target older: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.LastModified, pair.RemoteFile.LastModified);
				return transferAction;
			}
			else if (sameDate)
			{
				log.Debug("Skipping since same date & size: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.LastModified, pair.RemoteFile.LastModified);
				return FTPSyncFileAction.None;
			}
			else 
			{
				log.Debug("Skipping since source older: {0} (local={1}, remote={2})", pair.RelativePath, pair.LocalFile.LastModified, pair.RemoteFile.LastModified);
				return FTPSyncFileAction.None;
			}
		}

		private bool ShouldIncludeFile(FTPSyncRules syncRules, FTPFile file)
		{
			bool includeFile;
			if (syncRules.FilterType == FTPFilterType.Callback)
			{
				includeFile = syncRules.FilterCallback(file);			
			}
			else if (syncRules.FileRegEx == null)
			{
				includeFile = true;
			}
			else
			{
				includeFile = !syncRules.IncludeFilesInFilter;
				foreach (System.Text.RegularExpressions.Regex r in syncRules.FileRegEx)
				{
					// With IncludeFilesInFilter true, a file is kept if any pattern matches its
					// name. With it false, the file is dropped if any pattern matches its name.
					if (r.IsMatch(file.Name))
						includeFile = syncRules.IncludeFilesInFilter;
				}
			}

			return includeFile;
		}

		/// <summary>
		/// Get absolute local path
		/// </summary>
		private string GetLocalDirectory(string localWorkingDirectory, string localDirectory)
		{
			// A null, blank or "." argument means the connection's working folder. Relative paths
			// are joined onto it.
			if (localDirectory == null || localDirectory.Trim() == "" || localDirectory == ".")
				localDirectory = localWorkingDirectory;
			else if (!Path.IsPathRooted(localDirectory))
				localDirectory = Path.Combine(localWorkingDirectory, localDirectory);

			return localDirectory;
		}

		/// <summary>
		/// Get a local file listing, including all sub-directories
		/// </summary>
		private FTPFile[] GetLocalFileListing(ExFTPConnection connection, string localDirectory, bool includeSubdirs)
		{
			log.Debug("GetLocalFileListing({0},{1})", localDirectory, includeSubdirs);

			FTPFile[] localFiles = new FTPFile[0];
			if (Directory.Exists(localDirectory))
				localFiles = connection.RecursiveOperations.LocalDirDetails(localDirectory, includeSubdirs);

			// Without subfolders, local directory entries are dropped so no remote folders are
			// created for them.
			if (!includeSubdirs)
			{
				// Filter out dirs from local listing
				ArrayList list = new ArrayList();
				foreach (FTPFile ftpFile in localFiles)
					if (!ftpFile.Dir) // we don't try to create remote dirs when there are no sub-dirs
						list.Add(ftpFile);
				localFiles = (FTPFile[]) list.ToArray(typeof(FTPFile));
			}

			log.Debug("GetLocalFileListing()");
			return localFiles;
		}

		/// <summary>
		/// Get absolute server path
		/// </summary>
		private string GetServerDirectory(string serverWorkingDirectory, string serverDirectory)
		{
			if (serverDirectory == null || serverDirectory.Trim() == "" || serverDirectory == ".")
				serverDirectory = serverWorkingDirectory;
			else if (!serverDirectory.StartsWith("/"))
				serverDirectory = TrailingSlash(serverWorkingDirectory) + serverDirectory;

			// Make sure it has a trailing slash
			serverDirectory = TrailingSlash(serverDirectory);

			return serverDirectory;
		}

		private string FindPathInList(string path, IEnumerable paths)
		{
			foreach (string listPath in paths)
			{
				// Both sides get a trailing "/" so that "a/b" matches "a" but "ab" does not. An
				// entry of "a/" becomes "a//" and so matches only paths that themselves contain
				// "//".
				if ((path + "/").StartsWith(listPath + "/"))
				{
					return listPath;
				}
			}

			return null;
		}

		/// <summary>
		/// Filter out the "." and ".." directories
		/// </summary>
		private FTPFile[] FilterOutDotDirs(bool includeSubdirs, FTPFile[] files)
		{
			ArrayList filesWeWant = new ArrayList();
			foreach (FTPFile file in files)
			{
				// We must handle trailing backslash only recent MS stack OS's where the dir will always end
				// in a dot. We ignore the "." and ".." DIRS as they are typically virtual
				if (!file.Name.EndsWith(".") && !file.Name.EndsWith("..") && (includeSubdirs || !file.Dir))
				{
					filesWeWant.Add(file);
				}
				else
				{
					// log that were dumping a file in case you have a poorly built FTP site
					log.Debug("Filtered out dot dir {0}", file.Name);
				}
			}

			files = (FTPFile[]) filesWeWant.ToArray(typeof(FTPFile));
			return files;
		}

		/// <summary>
		/// Compare two dates taking into account that FTP doesn't retain seconds on LastModified for a file
		/// </summary>
		private int CompareDates(DateTime l, DateTime r, bool timeIncludesSeconds)
		{
			// Both sides drop their seconds before comparing. For example, 10:15:59 and 10:15:02
			// count as the same date, while 10:15:59 and 10:16:00 do not.
			if (!timeIncludesSeconds)
			{
				// truncate seconds from all source and target dates
				DateTime left = new DateTime(l.Year, l.Month, l.Day, l.Hour, l.Minute, 0);
				DateTime right = new DateTime(r.Year, r.Month, r.Day, r.Hour, r.Minute, 0);
				return left < right ? -1 : (left > right ? 1 : 0);
			}
			else
			{
				return DateTime.Compare(l, r);
			}
		}

		/// <summary>
		/// Ensure that a local path lies within the local directory
		/// </summary>
		private void CheckLocalPath(string localDirectory, string localPath)
		{
			// Both sides are made absolute and the base gets a trailing separator, so a sibling
			// such as "data2" does not pass as lying inside "data", and "..\" segments in a
			// relative path are resolved before the prefix test. The test ignores case.
			string basePath = Path.GetFullPath(localDirectory.Length == 0 ? "." : localDirectory);
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				basePath += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(localPath.Length == 0 ? "." : localPath);
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new IOException("Path " + localPath + " lies outside local directory " + localDirectory);
		}

		/// <summary>
		/// Add a trailing slash if not already present
		/// </summary>
		private string TrailingSlash(string s)
		{
			return s.EndsWith("/") ? s : s + "/";
		}

		class TransferCounter
		{
			/// <summary>
			/// Reference to user's callback function to invoke when all file transfers are complete.
			/// </summary>
			private AsyncCallback callback;
			private SyncTask task;
			private Logger log = Logger.GetLogger("TransferCounter");

			/// <summary>
			/// The counter - dynamically updated count of unfinished transfers
			/// </summary>
			private int taskCounter = 0;
			/// <summary>
			/// The number of transfer attempts made 
			/// </summary>
			private int attempts = 0;			
			private Hashtable exceptions = new Hashtable();
			protected object syncRoot = new object();

			/// <summary>
			/// Constructor
			/// </summary>
			public TransferCounter(AsyncCallback callback, SyncTask task)
			{
				this.callback = callback;
				this.task = task;
			}

			/// <summary>
			/// Increment the count of in-progress transfers      
			/// </summary>
			public void Increment()
			{
				lock (syncRoot)
				{
					taskCounter ++;
					attempts ++;
					log.Log(Level.ALL, "TransferCounter incremented to {0}", taskCounter);
				}
			}

			/// <summary>
			/// Decrement the count of in-progress transfers      
			/// </summary>
			public void Decrement()
			{
				lock (syncRoot)
				{
					taskCounter --;
					log.Log(Level.ALL, "TransferCounter decremented to {0}", taskCounter);

					// Have we reached zero? And do we have a callable await method?
					if (taskCounter == 0 && callback != null)
					{
						// Fire callback now									
						log.Log(Level.ALL, "Invoking callback");
						// The callback runs while syncRoot is held, so it must not call back into
						// Increment or Decrement from another thread and wait.
						callback(task);
					}
				}
			}

			public void AddException(string remotePath, Exception ex)
			{
				exceptions[remotePath] = ex;
			}

			public int AttemptCount
			{
				get
				{
					return attempts;
				}
			}

			public Hashtable Exceptions
			{
				get { return exceptions; }
			}
		}

		class SyncTask : FTPTask
		{
			public FTPSyncRules syncRules;
			public String localDirectory;
			public String serverDirectory;
			public TransferCounter transferCounter;
			public FTPSyncResults results;
			/// <summary>
			/// map of dir relative paths against list of errors to return from FTP server
			/// </summary>
			public Hashtable dirExceptions = new Hashtable();

		
			public SyncTask(object instance, ExFTPConnection connection, AsyncCallback callback, object state, MethodIdentifier methodIdentifier, params object[] arguments)
				: base(instance, connection.NextTaskID(), false, null, callback, state, methodIdentifier, arguments)
			{
				this.conn = connection;
			}

			internal override object ReturnValue
			{
				get
				{
					// Wait for the operation to complete
					End();

					return results;
				}
				set
				{
					// Ignore
				}
			}
		}
	}
}
