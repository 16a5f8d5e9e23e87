namespace EnterpriseDT.Util.Debug
{
	using System;
	using System.IO;

	/// <summary>
	/// An <see cref="Appender"/> that appends log statements to a file.
	/// </summary>
	public class FileAppender : Appender
	{
		private StreamWriter writer;

		/// <summary>
		/// Opens (or creates) the file for appending; an IOException is thrown if it can't be.
		/// </summary>
		public FileAppender(string fileName)
		{
			FileStream stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			writer = new StreamWriter(stream);
		}

		/// <summary>Log a message to the file</summary>
		public virtual void Log(string msg)
		{
			lock (this)
			{
				writer.WriteLine(msg);
				writer.Flush();
			}
		}

		/// <summary>Log an exception to the file</summary>
		public virtual void Log(Exception t)
		{
			lock (this)
			{
				writer.WriteLine(t.GetType().FullName + ": " + t.Message);
				writer.WriteLine(t.StackTrace);
				writer.Flush();
			}
		}

		/// <summary>Flush and close the file</summary>
		public virtual void Close()
		{
			lock (this)
			{
				writer.Flush();
				writer.Close();
			}
		}
	}
}
