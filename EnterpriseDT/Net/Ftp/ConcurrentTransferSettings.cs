/*
 * Exposes the connection pool's settings as designer properties. Each getter reads the pool, and
 * each setter writes through to it, raising PropertyChanged only when the value actually changed.
 * The pool does the validation, so a rejected value throws from the setter before any event is
 * raised.
 */
using System.ComponentModel;
using EnterpriseDT.Net.Ftp;
using ConnectionPooling;

namespace EnterpriseDT.Net.Ftp
{
	public class ConcurrentTransferSettings
	{
		internal ConcurrentTransferSettings(ConnectionPool pool)
		{
			_pool = pool;
		}

		private ConnectionPool _pool;

		[Description("Determines whether or not concurrent transfers enabled.")]
		[DefaultValue(false)]
		public bool Enabled 
		{
			get
			{
				return _pool.Enabled;
			}
			set
			{
				// Compared before writing, so assigning the current value raises no event; if the
				// pool setter throws, the event is skipped as well.
				bool firePropertyChanged = _pool.Enabled != value;
                _pool.Enabled = value;
				if (firePropertyChanged) FirePropertyChanged("Enabled");
			}
		}


		[Description("Controls whether or not the main connection is included in the pool.")]
		[DefaultValue(PoolMode.Automatic)]
		public PoolMode PoolMode
		{
			get
			{
				return _pool.PoolMode;
			}
			set
			{
				bool firePropertyChanged = _pool.PoolMode != value;
				_pool.PoolMode = value;
				if (firePropertyChanged) FirePropertyChanged("PoolMode");
			}
		}
		
		[Description("Maximum number of connections to the server.")]
		[DefaultValue(3)]
		public int MaxConnections
		{
			get
			{
				return _pool.MaxConnections;
			}
			set
			{
				// Example: with the default 3, assigning 3 raises nothing, and assigning 0 throws
				// from the pool and also raises nothing.
				bool firePropertyChanged = _pool.MaxConnections != value;
				_pool.MaxConnections = value;
				if (firePropertyChanged) FirePropertyChanged("MaxConnections");
			}
		}

		[Description("Automatically requeue tasks on connection-failure.")]
		[DefaultValue(true)]
		public bool AutoRequeue
		{
			get
			{
				return _pool.AutoRequeue;
			}
			set
			{
				bool firePropertyChanged = _pool.AutoRequeue != value;
				_pool.AutoRequeue = value;
				if (firePropertyChanged) FirePropertyChanged("AutoRequeue");
			}
		}

		[Description("Should the main connection be used if all connections in the pool fail?")]
		[DefaultValue(true)]
		public bool FallBackToMainConnection
		{
			get
			{
				return _pool.FallBackToMainConnection;
			}
			set
			{
				bool firePropertyChanged = _pool.FallBackToMainConnection != value;
				_pool.FallBackToMainConnection = value;
				if (firePropertyChanged) FirePropertyChanged("FallBackToMainConnection");
			}
		}

		#region Event dispatch code

		[Description("Occurs when a property is changed.")]
		[Category("Property Changed")]
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		private void FirePropertyChanged(string propertyName)
		{
			// Nothing is raised when no handler is attached.
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		public override string ToString()
		{
			// Enabled is always true past this check, so the result looks like "True - 3" for a
			// pool of three connections.
			if (!Enabled) return "Disabled";
			return Enabled.ToString() + " - " + MaxConnections.ToString(); 
		}
	}
}
