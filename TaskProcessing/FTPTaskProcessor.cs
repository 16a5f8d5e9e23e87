using System;
using System.Collections;
using System.Threading;
using System.Net.Sockets;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util.Debug;
using System.Diagnostics.CodeAnalysis;
using ConnectionPooling;
using TaskBindings;
using TaskContexts;

namespace TaskProcessing
{



	
	/// <summary>
	/// Provides the background-task processing functionality
	/// for the FTPConnection class. Tasks created for asynchronous
	/// calls are run on a free connection via the thread pool,
	/// or placed on a queue if no connection is free.
	/// When a connection finishes a task, it examines the task queue 
	/// and executes any suitable queued tasks.
	/// </summary>
	internal class FTPTaskProcessor {
		private ExFTPConnection theConnection;
		private ConnectionPool mainPool;
		private Logger log = Logger.GetLogger ("FTPTaskProcessor");
		private AutoResetEvent finished =  new AutoResetEvent(false);
		/// <summary>
		/// Pending tasks in FIFO order. This list is also the lock that guards queue changes and
		/// the choice of connection in BeginTask.
		/// </summary>
		private ArrayList taskQueue = new ArrayList();

		internal FTPTaskProcessor (ExFTPConnection theConnection, ConnectionPool mainPool) {
			this.theConnection = theConnection;
			this.mainPool = mainPool;
		}


		internal IAsyncResult QueueTask (FTPTask task) {
			return BeginTask (task, false);
		}

		// cancel all background tasks due to connection termination
		internal void PurgeQueue (Exception ex) {
			log.Debug ("Purging task queue");
			ArrayList purgeList = new ArrayList ();
			// The queue is copied and cleared under the lock, so the callbacks run without holding
			// it.
			lock (taskQueue) {
				purgeList.AddRange (taskQueue);
				taskQueue.Clear();
			}
			foreach (FTPTask task in purgeList) {
				Exception exception = ex == null ? new FTPException ("Task aborted: " + task) : ex;
				FailTask (task, exception); 
				CompleteTask (task, theConnection);
			}
		}

		// prioritize task, pulling it to the front of the queue
		internal void PrioritizeTask (FTPTask task) {
			lock (taskQueue) {
				if (taskQueue.IndexOf (task) >= 0) {
					log.Debug ("Prioritizing task {0}", task);
					taskQueue.Remove (task);
					taskQueue.Insert(0, task);
				}
			}
		}

		/// <summary>
		/// A queued task is removed, failed with FTPTaskCancelledException and completed
		/// synchronously. A running task only gets the cancelled event raised here. Negative IDs
		/// are only looked up in the pending queue.
		/// </summary>
		internal bool CancelTask (int taskID) {
			// first, look at the queue of pending tasks
			lock (taskQueue) {
				FTPTask cancel = null;
				foreach (FTPTask task in taskQueue) {
					if (task.TaskID == taskID) {
						cancel = task;
						break;
					}
				}
				if (cancel != null) {
					log.Debug ("Cancelling task {0}", cancel);
					taskQueue.Remove (cancel);
					theConnection.OnTaskCancelled (new FTPTaskEventArgs(cancel));
					cancel.SetException(new FTPTaskCancelledException ("Task cancelled."));
					CompleteTask(cancel, theConnection);
					return true;
				}
			}
			// if not there, look at the queue of active tasks
			if (taskID < 0) return false;
			FTPTask active = mainPool.CancelTask (taskID);
			if (active != null) {
				theConnection.OnTaskCancelled (new FTPTaskEventArgs(active));
				return true;
			}
			return false;
		}


		/// Runs the given task on a free connection via the thread pool,
		/// or queues it if no connection is free
		private IAsyncResult BeginTask (FTPTask task, bool priority) {
			log.Debug ("BeginTask: {0}", task);
			ExFTPConnection conn;
			lock (taskQueue) {
				if (task.UsePool && mainPool.Enabled) conn = mainPool.AcquireConnection();
				else conn = mainPool.AcquireMainConnection();
				if (!priority) theConnection.OnTaskQueued (new FTPTaskEventArgs(task));
				if (conn == null) {
					log.Debug ("Queuing task: {0}", task);
					taskQueue.Add (task);
				}
			}
			if (conn != null) {
				log.Debug ("Invoking task on connection {0}: {1}", conn.GetInstanceNumber(), task);
				ThreadPool.QueueUserWorkItem (new WaitCallback(RunTask), new TaskWorkItem (task, conn));
			}
			// The task itself is the IAsyncResult.
			return task;
		}

		private void RunTask (object stateInfo) {
			try {			
				TaskWorkItem state = (TaskWorkItem)stateInfo;
				ExFTPConnection runConnection = state.GetConnection();
				Logger.SetTag (runConnection.LogTag);
				FTPTask task = state.GetTask ();
				log.Log (Level.ALL, "Entered RunTask on connection {0}", runConnection.GetInstanceNumber());
				bool isMainConnection = runConnection == theConnection;
				ConnectionLease pool = null;
				try {
					// The connection keeps taking tasks from the queue until none fits. It is
					// released back to the pool only after that.
					for (;;) {
						log.Log (Level.ALL, "Preparing task on connection {0}: {1}", runConnection.GetInstanceNumber(), task);
						runConnection.CurrentTask = task;
						// Pooled connections connect lazily, while the main connection is expected
						// to be connected already.
						if (!isMainConnection && !runConnection.IsConnected)
							runConnection.Connect ();
						OnTaskRunning (new FTPTaskEventArgs(task));	
						try {
							if (isMainConnection) {
								// Holding the monitor on the main connection serializes tasks with
								// other code that locks the same object. The lease is made inside
								// it and released before Exit.
								Monitor.Enter (theConnection);
								pool = task.UsePool ? new ConnectionLease (theConnection) : null;
							}
							if (task.MethodIdentifier != MethodIdentifier.Connect)
								task.GetContext().ApplyTo (runConnection);
							log.Debug ("Running task on connection {0}: {1}", runConnection.GetInstanceNumber(), task);
							task.SetResult (task.Method.Invoke (runConnection, task.Arguments));
							log.Log (Level.ALL, "Task completed on connection {0}: {1}", runConnection.GetInstanceNumber(), task);
						} catch (Exception taskEx) {
							log.Log (Level.ALL, "Task failed on connection {0}: {1}", runConnection.GetInstanceNumber(), task);
							FailTask (task, taskEx);
						} finally {
							if (isMainConnection) {
								if (pool != null)
									pool.ApplyTo (theConnection);
								Monitor.Exit (theConnection);
							}
							CompleteTask (task, runConnection);
						}
						// GetNextTask runs after CompleteTask, so callbacks have fired before the
						// next task starts.
						// Finding no task and releasing the connection happen under one lock, so a
						// BeginTask in between can't queue a task that nothing then runs.
						lock (taskQueue) {
							task = GetNextTask (isMainConnection);
							if (task == null) mainPool.ReleaseConnection (runConnection);
						}
						if (task == null) break;
					}
				} catch (Exception e) {
					log.Error (e);
					try {
						if (!isMainConnection) mainPool.RetireConnection (runConnection);
						if (mainPool.AutoRequeue && mainPool._RealSize() > 0 
							|| (mainPool.FallBackToMainConnection && mainPool._RealSize() == 0)) {
							// requeue failed task
							BeginTask (task, true);
						} else { FailTask (task, e); CompleteTask (task, runConnection); }
						// Losing the main connection, or the pool state tested here without
						// fallback enabled, purges every queued task with the same error.
						if (!theConnection.IsConnected || (mainPool.AllConnectionsRetired() && !mainPool.FallBackToMainConnection))
							// lost connection, cancel all remaining tasks
							PurgeQueue (e);
					} catch (Exception ex) {
						log.Error(ex);
					}
				}
				log.Log (Level.ALL, "Exiting RunTask on connection {0}", runConnection.GetInstanceNumber());
			} 
			finally {
				Logger.ClearTag();
			}
		}

		private FTPTask GetNextTask (bool mainConnection) {
			log.Debug ("Next task: {0}, {1}, {2}, {3}", mainConnection, mainPool._IsMainConnectionIncludedInPool(), mainPool.FallBackToMainConnection,mainPool.AllConnectionsRetired());
			lock (taskQueue) {
				log.Debug ("Task queue size = {0}", taskQueue.Count);
				foreach (FTPTask task in taskQueue) {
					log.Debug ("Checking task: {0} (UsePool={1})", task, task.UsePool);
					// A task fits if the pool is disabled or the task's UsePool differs from
					// mainConnection. Otherwise it fits when the main connection may take pool
					// tasks under the pool states tested here.
					if (!mainPool.Enabled 
						|| task.UsePool != mainConnection 
						|| (mainConnection && task.UsePool && mainPool._IsMainConnectionIncludedInPool())
						|| mainConnection && mainPool.AllConnectionsRetired() && mainPool.FallBackToMainConnection) {
						log.Debug ("Next task = {0}", task);
						// Returning right after Remove keeps the enumeration valid.
						taskQueue.Remove(task);
						return task;
					}
				}
				log.Debug ("No next task found");
				return null;
			}
		}

		/// <summary>
		/// The completion callback is marshalled through InvokeDelegate, and its exceptions are
		/// logged rather than rethrown so that TaskCompleted still fires. CurrentTask is cleared
		/// last.
		/// </summary>
		internal void CompleteTask (FTPTask task, ExFTPConnection slaveConnection) {
			task.MarkCompleted (slaveConnection);
			if (task.GetCallback() != null) {
				try {
					theConnection.InvokeDelegate (true, true, task.GetCallback(), new object[] { task });
					log.Log (Level.ALL, "Callback complete: {0}", task);
				} catch (Exception e) {
					log.Error ("Exception thrown while invoking callback", e);
				}
			}
			theConnection.OnTaskCompleted(new FTPTaskEventArgs(task));
			slaveConnection.CurrentTask = null;
		}

		private void OnTaskRunning (FTPTaskEventArgs e) {
			theConnection.OnTaskRunning (e);
		}


		private void OnTaskQueued (Object conn, FTPTaskEventArgs e) {
			lock (finished) {
				finished.Set();
			}
		}

		internal void FailTask (FTPTask task, Exception ex) {
			// dig for innermost exception
			for (; ex.InnerException != null; ex = ex.InnerException);
			task.SetException (ex);
			theConnection.OnError (new FTPErrorEventArgs(ex, task.Method.Name, task.Arguments));
		}


		private delegate void TaskConnectionAction (FTPTask task, ExFTPConnection slaveConnection);
	}
}
