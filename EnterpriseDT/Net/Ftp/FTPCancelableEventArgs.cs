using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Event arguments of an operation that handlers may cancel before it starts,
	/// and that report its outcome once it ends.
	/// </summary>
	public class FTPCancelableEventArgs : FTPEventArgs
	{
		private bool canBeCancelled;
		private bool cancel;
		private Exception exception;

		internal FTPCancelableEventArgs(bool canBeCancelled, bool cancel, Exception ex)
		{
			this.canBeCancelled = canBeCancelled;
			this.cancel = cancel;
			this.exception = ex;
		}

		/// <summary>
		/// Whether handlers may cancel the operation.
		/// </summary>
		public bool CanBeCancelled
		{
			get { return canBeCancelled; }
		}

		/// <summary>
		/// Set by a handler to cancel the operation; ignored when it cannot be cancelled.
		/// </summary>
		public bool Cancel
		{
			get { return cancel; }
			set
			{
				if (canBeCancelled)
					cancel = value;
			}
		}

		/// <summary>
		/// The exception that ended the operation (null if none).
		/// </summary>
		public Exception Exception
		{
			get { return exception; }
		}

		/// <summary>
		/// True if the operation ended without an exception.
		/// </summary>
		public virtual bool Succeeded
		{
			get { return exception == null; }
		}
	}
}
