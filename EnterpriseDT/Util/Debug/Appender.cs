namespace EnterpriseDT.Util.Debug
{
	using System;

	/// <summary>
	/// Destination of log statements, added to the <see cref="Logger"/> with
	/// <c>Logger.AddAppender</c>.
	/// </summary>
	public interface Appender
	{
		/// <summary>Log a message</summary>
		void Log(string msg);

		/// <summary>Log an exception</summary>
		void Log(Exception t);

		/// <summary>Release what the appender holds</summary>
		void Close();
	}
}
