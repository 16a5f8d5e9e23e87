namespace EnterpriseDT.Util.Debug
{
	using System;
	using System.Collections;
	using System.Threading;

	/// <summary>
	/// Named logger. All loggers share one level and one set of appenders; each
	/// statement is written as time, level, tag (set per thread), logger name and message.
	/// </summary>
	public class Logger
	{
		private static ArrayList appenders = new ArrayList();
		private static Level currentLevel = Level.OFF;
		private static ThreadLocal<ILogTag> threadTag = new ThreadLocal<ILogTag>();

		private string name;

		private Logger(string name)
		{
			this.name = name;
		}

		/// <summary>Get a logger with the given name</summary>
		public static Logger GetLogger(string name)
		{
			return new Logger(name);
		}

		/// <summary>The level that statements must be at or below to be written</summary>
		public static Level CurrentLevel
		{
			get { return currentLevel; }
			set { currentLevel = value; }
		}

		/// <summary>Add an appender that receives every statement written</summary>
		public static void AddAppender(Appender appender)
		{
			lock (appenders.SyncRoot)
			{
				appenders.Add(appender);
			}
		}

		/// <summary>Close and remove every appender</summary>
		public static void ClearAppenders()
		{
			lock (appenders.SyncRoot)
			{
				foreach (Appender appender in appenders)
					appender.Close();
				appenders.Clear();
			}
		}

		/// <summary>Set the tag written with this thread's statements</summary>
		public static void SetTag(ILogTag tag)
		{
			threadTag.Value = tag;
		}

		/// <summary>Clear this thread's tag</summary>
		public static void ClearTag()
		{
			threadTag.Value = null;
		}

		/// <summary>True if DEBUG statements are written</summary>
		public bool DebugEnabled
		{
			get { return IsEnabledFor(Level.DEBUG); }
		}

		/// <summary>True if statements at the given level are written</summary>
		public bool IsEnabledFor(Level level)
		{
			return level.GetLevel() <= currentLevel.GetLevel() && level != Level.OFF;
		}

		public void Debug(string message) { Emit(Level.DEBUG, message, null); }

		public void Debug(string format, params object[] args) { Log(Level.DEBUG, format, args); }

		public void Debug(string message, Exception t) { Emit(Level.DEBUG, message, t); }

		public void Info(string message) { Emit(Level.INFO, message, null); }

		public void Info(string format, params object[] args) { Log(Level.INFO, format, args); }

		public void Warn(string message) { Emit(Level.WARN, message, null); }

		public void Warn(string message, Exception t) { Emit(Level.WARN, message, t); }

		public void Warn(string format, Exception t, params object[] args) { Emit(Level.WARN, Format(format, args), t); }

		public void Error(string message) { Emit(Level.ERROR, message, null); }

		public void Error(Exception t) { Emit(Level.ERROR, t.Message, t); }

		public void Error(string message, Exception t) { Emit(Level.ERROR, message, t); }

		public void Error(string format, Exception t, params object[] args) { Emit(Level.ERROR, Format(format, args), t); }

		/// <summary>Write a statement at the given level</summary>
		public void Log(Level level, string format, params object[] args)
		{
			if (IsEnabledFor(level))
				Write(level, Format(format, args), null);
		}

		private void Emit(Level level, string message, Exception t)
		{
			if (IsEnabledFor(level))
				Write(level, message, t);
		}

		private static string Format(string format, object[] args)
		{
			if (args == null || args.Length == 0)
				return format;
			try
			{
				return string.Format(format, args);
			}
			catch (FormatException)
			{
				return format;
			}
		}

		private void Write(Level level, string message, Exception t)
		{
			ILogTag tag = threadTag.Value;
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " ["
				+ (tag != null ? tag.GetLogTag() + "] [" : "") + name + "] " + message;
			lock (appenders.SyncRoot)
			{
				foreach (Appender appender in appenders)
				{
					appender.Log(line);
					if (t != null)
						appender.Log(t);
				}
			}
		}
	}
}
