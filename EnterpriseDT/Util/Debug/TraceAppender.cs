#define TRACE

namespace EnterpriseDT.Util.Debug
{
	using System;
	using System.Diagnostics;

	/// <summary>
	/// An <see cref="Appender"/> implementation that outputs log statements
	/// to the trace listeners in <code>System.Diagnostics.Trace.Listeners</code>.
	/// </summary>
	public class TraceAppender : Appender
	{
		/// <summary>
		/// Trace methods are conditional on TRACE; the define at the top of this file keeps these
		/// calls compiled.
		/// </summary>
		public virtual void Log(string msg) 
		{
			Trace.WriteLine(msg);
		}

		public virtual void Log(Exception t)
		{
			Trace.WriteLine(t.GetType().FullName + ": " + t.Message);
			Trace.WriteLine(t.StackTrace.ToString());
		}

		public virtual void Close()
		{
			// Closes every listener in Trace.Listeners, not only the ones this appender wrote to.
			Trace.Close();
		}
	}
}
