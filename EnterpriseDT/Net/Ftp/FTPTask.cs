/*
 * Represents one queued call to a method on an FTP connection object, and serves as that call's
 * IAsyncResult. The target method is found by reflection at construction, from a MethodIdentifier
 * attribute and the argument types. Code that runs the task stores the outcome with SetResult or
 * SetException, then calls MarkCompleted. MarkCompleted records the connection used and sets a
 * wait handle. GetResult and WaitForCompletion block on that handle and rethrow any stored
 * exception.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util.Debug;
using TaskContexts;

namespace EnterpriseDT.Net.Ftp
{
	public class FTPTask: IAsyncResult
	{
		private object _instance;

		/// <summary>
		/// A new task starts as Queued, the enum's first member, because the field is never
		/// initialised.
		/// </summary>
		public enum TaskStatus { Queued, Running, Completed, Cancelled }
		private TaskStatus _taskStatus;

		private bool _usePool;
		private int _taskID;
		
		private Logger _log = Logger.GetLogger("FTPTask");
		protected ExFTPConnection conn = null;

		private ConnectionLease _connSettings;

		// AsycState callback and state 
		private AsyncCallback _origCallback;
		private object _origState;

		// Completed flag
		private bool _completed = false;

		// Call back that signals any threads waiting on completion (if any)
		private ManualResetEvent _completionSignal = new ManualResetEvent(false);

		// Object returned
		private object _returnValue = null;

		// Exception thrown
		private Exception _exception = null;

		// Method Name
		private MethodIdentifier _methodID;
		private MethodInfo _method;

		private object[] _arguments;

		/// <summary>
		/// Throws MissingMethodException from the constructor if no method on the instance's type
		/// matches.
		/// </summary>
		internal FTPTask(object instance, int taskID, bool usePool, ConnectionLease context,
			AsyncCallback callback, object state, 
			MethodIdentifier methodIdentifier, params object[] arguments)
		{
			_instance = instance;
			
			_taskID = taskID;
			_origCallback = callback;
			_origState = state;

			_arguments = arguments;

			_usePool = usePool;

			_connSettings = context;

			_methodID = methodIdentifier;
			_method = LocateMethod(instance.GetType(), methodIdentifier, arguments);
		}

		/// <summary>
		/// Scans public and non-public instance methods for a MethodIdentifierAttribute with the
		/// given identifier whose declared argument types accept the arguments. The first match in
		/// reflection order wins, and a null argument matches any declared type. Example: declared
		/// types (String, Int32) with arguments ("a.txt", null) match, while ("a.txt") alone fails
		/// on count.
		/// </summary>
		private MethodInfo LocateMethod(Type type, MethodIdentifier methodIdentifier, object[] arguments)
		{
			BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
			foreach (MethodInfo methodInfo in type.GetMethods(bindingFlags))
			{
				foreach (object attribute in methodInfo.GetCustomAttributes(true))
				{
					if (attribute is MethodIdentifierAttribute)
					{
						MethodIdentifierAttribute taskableAttribute = (MethodIdentifierAttribute)attribute;
						if (taskableAttribute.Identifier == methodIdentifier)
						{
							Type[] argTypes = taskableAttribute.ArgumentTypes;
							// A count mismatch ends the attribute scan for this method, and the
							// search moves on to the next method.
							if (argTypes.Length != arguments.Length) break;
							bool match = true;
							for (int i = 0; i < argTypes.Length && match; i++)
							{
								Type paramType = argTypes[i];
								object argument = arguments[i];
								if (argument != null)
								{
									if (!paramType.IsAssignableFrom(argument.GetType())) match = false;
								}
							}
							if (match) return methodInfo;
						}
					}
				}
			}
			throw new MissingMethodException(type.FullName, methodIdentifier.ToString());
		}
	
		/// <summary>
		/// Must come after SetResult or SetException, because the signal releases waiters that read
		/// those fields at once.
		/// </summary>
		internal void MarkCompleted(ExFTPConnection conn)
		{
			_log.Log(Level.ALL, "Mark task completed: " + ToString());
			this.conn = conn;
			_completed = true;
			_completionSignal.Set();
		}

		internal void WaitForCompletion()
		{
			// The event stays set once signalled, so later callers return at once. The stored
			// exception is thrown on every call, including through GetResult.
			if (!_completed)
			{
				_log.Log(Level.ALL, "Awaiting task completion signal: " + ToString());
				_completionSignal.WaitOne();
				_log.Log(Level.ALL, "Received task completion signal: " + ToString());
			}
			if (_exception != null) 
			{
				_log.Info("Throwing stored exception for {0}: {1}", ToString(), _exception.Message);
				throw _exception;
			}
		}

		/// <summary>
		/// Connection of execution.
		/// </summary>
		public ExFTPConnection Connection
		{
			// Null until MarkCompleted records the connection that ran the task.
			get
			{
				return conn;
			}
		}

		/// <summary>
		/// ID
		/// </summary>
		public int TaskID
		{
			get
			{
				return _taskID;
			}
		}

		public bool UsePool
		{
			get
			{
				return _usePool;
			}
		}

		internal ConnectionLease GetContext()
		{
			return _connSettings;
		}

		public MethodInfo Method
		{
			get
			{
				return _method;
			}
		}

		public Object[] Arguments
		{
			get
			{
				return _arguments;
			}
		}

		internal AsyncCallback GetCallback()
		{
			return _origCallback;
		}

		internal Exception GetException()
		{
			return _exception;
		}

		internal void SetException(Exception e)
		{
			_exception = e;
		}

		/// <summary>
		/// Status
		/// </summary>
		public TaskStatus Status
		{
			get
			{
				return _taskStatus;
			}
			set
			{
				_taskStatus = value;
			}
		}

		/// <summary>
		/// Waits for completion and returns _returnValue
		/// </summary>
		internal virtual object GetResult()
		{
			WaitForCompletion();
			return _returnValue;
		}

		internal virtual void SetResult(object value)
		{
			_returnValue = value;
		}

		public MethodIdentifier MethodIdentifier
		{
			get
			{
				return _methodID;
			}
		}
	
		/// <summary>
		/// Cancellation is handed to the owning instance, which must be an ExFTPConnection or the
		/// cast throws.
		/// </summary>
		public bool Cancel()
		{
			return ((ExFTPConnection)_instance).CancelTask((IAsyncResult)this);
		}

		#region IAsyncResult Members

		/// <summary>
		/// Original AsyncState
		/// </summary>
		public object AsyncState
		{
			get
			{
				return _origState;
			}
		}

		/// <summary>
		/// CompletedSyncChrounsly
		/// </summary>
		public bool CompletedSynchronously
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Async wait handle
		/// </summary>
		public WaitHandle AsyncWaitHandle
		{
			get
			{
				return _completionSignal;
			}
		}

		/// <summary>
		/// Check status
		/// </summary>
		public bool IsCompleted
		{
			get
			{
				return _completed;
			}
		}
		#endregion

		/// <summary>
		/// Returns a string representation of the FTPTask.
		/// </summary>
		/// <returns>a string representation of the FTPTask</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			// Example: task 7 calling a method named Put with arguments "a.txt" and null renders
			// as [ID=7] Put(String="a.txt", null).
			sb.AppendFormat("[ID={0}] {1}(", this._taskID, this._method.Name);
			for(int i = 0; i < this._arguments.Length; i++)
			{
				if(i > 0) sb.Append(", ");
				if(this._arguments[i] != null)
					sb.AppendFormat("{0}=\"{1}\"", this._arguments[i].GetType().Name, this._arguments[i]);
				else
					sb.Append("null");
			}
			sb.Append(")");		
			return sb.ToString();
		}
	}
}
