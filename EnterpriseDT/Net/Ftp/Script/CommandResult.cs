using System;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// What a <see cref="ScriptCommand"/> returns: the text for the shell, the
	/// server messages exchanged while it ran, and whether it failed.
	/// </summary>
	public class CommandResult
	{
		private bool failed;
		private string message;
		private string shellOutput;
		private Exception exception;
		private string serverMessageLog;
		private bool forceShellExit;

		/// <param name="msg">what happened, for the log</param>
		/// <param name="shellOutput">the text to show in the shell</param>
		public CommandResult(string msg, string shellOutput) : this(false, msg, shellOutput, null)
		{
		}

		public CommandResult(bool failed, string msg, string shellOutput) : this(failed, msg, shellOutput, null)
		{
		}

		public CommandResult(bool failed, string msg, string shellOutput, Exception ex)
		{
			this.failed = failed;
			this.message = msg;
			this.shellOutput = shellOutput;
			this.exception = ex;
		}

		/// <summary>What happened, for the log</summary>
		internal string Message
		{
			get { return message; }
		}

		/// <summary>The text to show in the shell, or null</summary>
		public string ShellOutput
		{
			get { return shellOutput; }
		}

		/// <summary>The commands sent and replies received while the command ran</summary>
		public string ServerMessageLog
		{
			get { return serverMessageLog; }
			set { serverMessageLog = value; }
		}

		/// <summary>True if the shell should end (quit when not connected)</summary>
		public bool ForceShellExit
		{
			get { return forceShellExit; }
			set { forceShellExit = value; }
		}

		/// <summary>True if the command failed, which ends a script</summary>
		public bool ForceScriptExit
		{
			get { return failed; }
		}

		/// <summary>The exception the command failed with, or null</summary>
		public Exception Exception
		{
			get { return exception; }
		}
	}
}
