using System;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// The outcome of <see cref="ScriptEngine.ExecuteScript(string)"/>.
	/// </summary>
	public class ScriptResult
	{
		private bool forceScriptExit;
		private Exception lastException;

		internal ScriptResult(bool forceScriptExit, Exception lastException)
		{
			this.forceScriptExit = forceScriptExit;
			this.lastException = lastException;
		}

		/// <summary>True if the script stopped at a failing line</summary>
		public bool ForceScriptExit
		{
			get { return forceScriptExit; }
		}

		/// <summary>The exception of the failing line, or null</summary>
		public Exception LastException
		{
			get { return lastException; }
		}
	}
}
