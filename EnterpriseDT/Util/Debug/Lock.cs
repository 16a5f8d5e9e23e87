namespace EnterpriseDT.Util.Debug
{
	using System;
	using System.Diagnostics;
	using System.Reflection;
	using System.Collections;
	using System.Threading;

	/// <summary>Lock object to aid debugging of concurrent access.
	/// When a lock is placed on an object, <c>syncObject</c> with
	/// a key, <c>key</c>, placed on the object, <code>lockDebug</code>.
	/// When the lock is released, <c>key</c> is removed from 
	/// <code>lockDebug</code>.  If <code>key</code> is still present in
	/// <code>lockDebug</code> it indicates that a lock is still in place.
	/// </summary>
	public class Lock : IDisposable
	{
		private object syncObject;
		private StackTrace stackTrace;
		private MethodBase mb;
		private static Hashtable lockDebug = new Hashtable();
		private Logger log = Logger.GetLogger("Lock");
		
		/// <param name="syncObject">the object to lock</param>
		public Lock(object syncObject)
		{
			this.syncObject = syncObject;
			this.stackTrace = new StackTrace();
			// Frame 1 is the method that created this Lock; its type and name label the Locking
			// and Unlocking log lines.
			this.mb = stackTrace.GetFrame(1).GetMethod();

			// The check runs before Monitor.Enter, so contention is logged while the caller is
			// still about to block.
			lock (lockDebug.SyncRoot)
			{
				if (lockDebug.ContainsKey(syncObject))
				{
					// Attempting to get another lock on the same object.  Log
					// the StackTrace of the sought lock as well as the StackTrace
					// of the already lockedheld lock.
					log.Debug("Attempt to get a lock on an already-locked object at:");
					log.Debug(stackTrace.ToString().Trim());
					log.Debug("Lock held at:");
					log.Debug(((StackTrace)lockDebug[syncObject]).ToString().Trim());
				}
			}

			log.Debug("Locking: {0}.{1}", mb.DeclaringType.Name, mb.Name);
			// Entered outside the table lock, so a blocked thread never holds lockDebug.SyncRoot
			// and the holder can still remove its entry in Dispose.
			Monitor.Enter(syncObject);

			lock (lockDebug.SyncRoot)
			{
				// lock has been successfully gained - store the StackTrace.
				lockDebug[syncObject] = stackTrace;
			}
		}
		
		/// Implements IDisposable. Releases any locks released by this object.
		public void Dispose()
		{
			log.Debug("Unlocking: {0}.{1}", mb.DeclaringType.Name, mb.Name);
			
			lock (lockDebug.SyncRoot)
			{
				/// Remove the object from the locks list before 
				/// releasing the lock.
				lockDebug.Remove(syncObject);
			}

			Monitor.Exit(syncObject);
		}
	}
}
