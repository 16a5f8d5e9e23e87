namespace EnterpriseDT.Util.Debug
{
	using System;
	using System.IO;

	/// <summary>
	/// An <see cref="Appender"/> implementation that outputs log statements
	/// to the standard output.
	/// <para>
	/// This <see cref="Appender"/> makes use of a <code>System.IO.StreamWriter</code>
	/// to output the log statements. An instance of <code>System.IO.StreamWriter</code>
	/// is created that writes to the standard output stream of the standard process
	/// running the application.
	/// </para>
	/// </summary>
	public class StandardOutputAppender : Appender
	{
		private StreamWriter writer;

		/// <summary>
		/// Initializes a new instance of the <see cref="StandardOutputAppender"/> class.
		/// </summary>
		public StandardOutputAppender() 
		{
             // The standard output stream is opened once per appender and stays open for its
             // lifetime.
             writer = new StreamWriter(Console.OpenStandardOutput());
		}
		
		/// <summary>
		/// Log a message to the standard output
		/// </summary>
		/// <param name="msg"></param>
		public virtual void Log(string msg) 
		{
             writer.WriteLine(msg);
             // Flushing after every message makes it appear at once, even if the process ends
             // without Close.
             writer.Flush();
		}

		/// <summary>
		/// Log an exception to the standard output
		/// </summary>
		/// <param name="t"></param>
		public virtual void Log(Exception t)
		{
             writer.WriteLine(t.GetType().FullName + ": " + t.Message);
             writer.WriteLine(t.StackTrace.ToString());
             writer.Flush();
		}
		
		/// <summary>
		/// Flushes the output
		/// </summary>
		public virtual void Close()
		{
			// Only flushes; the writer and standard output stay open, so Log may still be called
			// afterwards.
			writer.Flush();
		}
	}
}
