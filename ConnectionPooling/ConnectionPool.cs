/*
 * Hands out FTP connections for concurrent work. Free slave clones are reused first, and new
 * clones of the main connection are made while the count allows. The main connection itself is
 * lent out when the pool mode includes it, or when every slave has been retired and fallback is
 * on. Connections move between three lists (free, working and retired), and a busy flag marks the
 * main connection as lent; one lock guards all of these. Callers acquire a connection, then either
 * release it back to free or retire it to dead.
 */
using System;
using System.Collections;
using System.Diagnostics;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util.Debug;

namespace ConnectionPooling
{
	internal class ConnectionPool 
	{
		/// <summary>
		/// Slaves are attached to the main connection's event aggregator when they are created, and
		/// detached when they are retired or closed.
		/// </summary>
		internal ConnectionPool(ExFTPConnection connection)
		{
			_master = connection;
			_masterLock = _master.NewEventAggregator();
		}

		public void ResetPool()
		{
			// Automatic is treated like UseMainConnection, so only ReserveMainConnection keeps the
			// main connection out of the pool. The lists are emptied here without closing the
			// connections in them.
			switch (_poolMode)
			{
				case PoolMode.UseMainConnection:
					_useMainConnection = true;
					break;
				case PoolMode.ReserveMainConnection:
					_useMainConnection = false;
					break;
				default:
					_useMainConnection = true;
					break;
			}
			_freed.Clear();
			_working.Clear();
			_dead.Clear();
		}

		private bool _useMainConnection;
		private ExFTPConnection _master;
		private EventAggregator _masterLock;
		private Logger _log = Logger.GetLogger("FTPConnectionPool");

		private ArrayList _freed  = new ArrayList();
		private ArrayList _working   = new ArrayList();
		private ArrayList _dead  = new ArrayList();

		private bool _enabled = false;
		private bool _autoRequeue = true;
		private PoolMode _poolMode = PoolMode.Automatic;
		private bool _fallBack = true;

		/// <summary>
		/// Slave limit. MaxConnections reports it plus one, so the default 2 appears as 3.
		/// </summary>
		private int _size = 2;
		private object _lock = new object();

		/// <summary>
		/// Set while either acquire method has lent out the main connection; only ReleaseConnection
		/// clears it.
		/// </summary>
		private bool _masterBusy = false;

		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				_master.CheckConnection(false);
				_enabled = value;
			}
		}

		public PoolMode PoolMode
		{
			get
			{
				return _poolMode;
			}
			set
			{
				_master.CheckConnection(false);
				_poolMode = value;
			}
		}

		public bool _IsMainConnectionIncludedInPool()
		{
			return _useMainConnection;
		}

		public int MaxConnections
		{
			get
			{
				return _size + 1;
			}
			set
			{
				// The range check runs before CheckConnection, so any value below 1 throws
				// ArgumentOutOfRangeException first. Example: MaxConnections = 4 stores _size = 3.
				if (value < 1) 
					throw new ArgumentOutOfRangeException("MaxConnections must be at least 1");
				_master.CheckConnection(false);
				_size = value - 1;
			}
		}

		public bool AutoRequeue
		{
			get
			{
				return _autoRequeue;
			}
			set
			{
				_master.CheckConnection(false);
				_autoRequeue = value;
			}
		}

		public bool FallBackToMainConnection
		{
			get
			{
				return _fallBack;
			}
			set
			{
				// Does not require connection-check, because it can be
				// reset dynamically.
				_fallBack = value;
			}
		}

		internal int GetTotalConnectionCount()
		{
			lock (_lock)
			{
				// Retired connections stay in the count, so a retired slot is not refilled by
				// cloning until ResetPool clears the lists. The main connection counts as one when
				// it is included.
				return _freed.Count + _working.Count + _dead.Count + (_IsMainConnectionIncludedInPool() ? 1 : 0);
			}
		}

		internal int _RealSize()
		{
			lock (_lock)
			{
				int real = 0;
				// Only slaves that report IsConnected are counted. Retired slaves are not, and the
				// main connection is never in these lists.
				foreach (ExFTPConnection _conn in _freed)
					if (_conn.IsConnected)
						real ++;
				foreach (ExFTPConnection _conn in _working)
					if (_conn.IsConnected)
						real ++;
				return real;
			}
		}

		internal bool AllConnectionsRetired()
		{
			return _dead.Count == _size;
		}

		internal bool HasActiveTransfers()
		{
			lock (_lock)
			{
				foreach (ExFTPConnection conn in _working)
				{
					// The main connection is skipped, so only slave transfers are reported.
					if (!IsMasterConnection(conn))
						if (conn.IsTransferring)
							return true;
				}
				return false;
			}
		}

		internal ExFTPConnection AcquireConnection()
		{
			lock (_lock)
			{
				ExFTPConnection conn;
				// Example with ReserveMainConnection and _size 2: the first two calls clone (total
				// 0, then 1). The third finds total 2 and skips the main connection. It gets the
				// main connection only if both slaves were retired and fallback is on, otherwise
				// null. Under the other modes the main connection already counts as one in the
				// total.
				if (_freed.Count > 0)
				{
					// Free connections are taken from the front, in the order they were released.
					conn = (ExFTPConnection)_freed[0];
					_freed.RemoveAt(0);
					_working.Add(conn);
					_log.Log(Level.ALL, "Got slave connection {0} - {1}", conn.GetInstanceNumber(), GetTotalConnectionCount());
				}
				else
				{
					if (GetTotalConnectionCount() < _size)
					{
						conn = (ExFTPConnection)_master.Clone();
						_masterLock.Attach(conn);
						// Concurrency is switched off on the clone, and the clone is given the
						// master's license values.
						conn.ConcurrentTransferSettings.Enabled = false;
						conn.UseGuiThreadIfAvailable = false;
						conn.LicenseOwner = _master.LicenseOwner;
						conn.LicenseKey = _master.LicenseKey;
						_working.Add(conn);
						_log.Log(Level.ALL, "Created slave {0} - {1}", conn.GetInstanceNumber(), GetTotalConnectionCount());
					}
					else
					{
						if (!_masterBusy && _useMainConnection)
						{
							_masterBusy = true;
							conn = _master;
							_log.Log(Level.ALL, "Got master (pool) connection {0} - {1}", conn.GetInstanceNumber(), GetTotalConnectionCount());
						}
						else
						{
							// Fallback needs every slave slot retired. It reads
							// FallBackToMainConnection on each call, so a change takes effect at
							// the next acquire.
							if (!_masterBusy && AllConnectionsRetired() && FallBackToMainConnection)
							{
								_masterBusy = true;
								conn = _master;
								_log.Log(Level.ALL, "Fell back to master {0} - {1}", conn.GetInstanceNumber(), GetTotalConnectionCount());
							}
							else
							{
								conn = null;
								_log.Log(Level.ALL, "No pool connections available {0}", GetTotalConnectionCount());
							}
						}
					}
				}
				return conn;
			}
		}

		private bool IsMasterConnection(ExFTPConnection conn)
		{
			return (conn == _master);
		}

		/// <summary>
		/// Lends the main connection whatever the pool mode is, and returns null while it is
		/// already lent.
		/// </summary>
		internal ExFTPConnection AcquireMainConnection()
		{
			lock (_lock)
			{
				if (_masterBusy)
				{
					_log.Log(Level.ALL, "Master connection busy");
					return null;
				}
				else
				{
					_masterBusy = true;
					_log.Log(Level.ALL, "Got master connection {0}", _master.GetInstanceNumber());
					return _master;
				}
			}
		}

		/// <summary>
		/// Looks for the task by ID on the main connection first, then on each working slave; free
		/// and retired slaves are not searched. Returns the matched task after cancelling its
		/// transfer, or null.
		/// </summary>
		internal FTPTask CancelTask(int taskID)
		{
			lock (_lock)
			{
				// Try master 
				FTPTask task = TryCancelTask(_master, taskID);
				if (task != null) 
				{
					_log.Debug("Cancelled task {0} on master", taskID);
					return task;
				}
				foreach (ExFTPConnection conn in _working)
				{
					task = TryCancelTask(conn, taskID);
					if (task != null) 
					{
						_log.Debug("Cancelled task {0} on slave {1}", taskID, conn.GetInstanceNumber());
						return task;
					}
				}
				
				_log.Debug("Could not cancel task {0}", taskID);
				return null;
			}
		}

		private FTPTask TryCancelTask(ExFTPConnection conn, int taskID)
		{
			FTPTask connTask = conn.CurrentTask;
			// A match needs the connection's current task to carry the same ID. The transfer is
			// cancelled, but the connection stays in its list.
			if (connTask != null && connTask.TaskID == taskID) 
			{
				conn.CancelTransfer();
				return connTask;
			}
			return null;
		}

		internal void ReleaseConnection(ExFTPConnection conn)
		{
			lock (_lock)
			{
				// Releasing the main connection only clears the busy flag; a slave moves from
				// working to free.
				if (IsMasterConnection(conn))
				{
					_masterBusy = false;
					_log.Log(Level.ALL, "Freed master connection {0} - {1}", conn.GetInstanceNumber(), GetTotalConnectionCount());
				}
				else					
				{
					_working.Remove(conn);
					_freed.Add(conn);
				}
			}
		}

		internal void RetireConnection(ExFTPConnection conn)
		{
			lock (_lock)
			{
				// Retired slaves stay in the dead list and keep counting toward the total, which
				// is how AllConnectionsRetired detects a fully failed pool.
				if (IsMasterConnection(conn)) throw new FTPException("Cannot retire master connection");
				_working.Remove(conn);
				_dead.Add(conn);
				_masterLock.Detach(conn);
				_log.Log(Level.ALL, "Killed slave connection {0} - {1}", conn.GetInstanceNumber(), GetTotalConnectionCount());
			}
		}

		internal void CancelSlaveTransfers()
		{
			// The copy is taken under the lock; the transfers are cancelled outside it.
			ArrayList working;
			lock (_lock)
				working = (ArrayList)_working.Clone();
			foreach (ExFTPConnection conn in working)
				if (!IsMasterConnection(conn)) conn.CancelTransfer();
		}

		internal void CloseAllConnections(bool quietly, Exception e)
		{
			lock (_lock)
			{
				_log.Log(Level.ALL, "Closing all slave connections");
				// Free and working slaves are gathered into one list, and retired slaves and the
				// main connection are left alone. A failure closing one connection is logged and
				// the loop goes on, but that connection is then not detached.
				ArrayList _all = new ArrayList();
				_all.AddRange(_freed);
				_all.AddRange(_working);
				foreach (ExFTPConnection conn in _all)
				{
					try
					{
						conn.Close(quietly, e);
						_masterLock.Detach(conn);
					}
					catch (Exception _e)
					{
						_log.Error(_e);
					}
				}
				// Both lists are emptied even if some closes failed.
				_freed.Clear();
				_working.Clear();
			}
		}
	}
}
