using System;
using System.Collections;
using System.Text;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// A shell command, run by the <see cref="ScriptEngine"/> for the keywords it is
	/// registered under.
	/// </summary>
	public abstract class ScriptCommand
	{
		private bool mustBeConnected = true;

		/// <summary>
		/// Run the command.
		/// </summary>
		/// <param name="engine">the engine running it</param>
		/// <param name="ftp">the engine's connection</param>
		/// <param name="command">the keyword typed, lower-cased</param>
		/// <param name="args">the rest of the line, trimmed; never null</param>
		public abstract CommandResult Execute(ScriptEngine engine, ExFTPConnection ftp, string command, string args);

		/// <summary>One line of help for the command</summary>
		public abstract string HelpMessage();

		/// <summary>If true, the engine refuses the command while not connected</summary>
		public bool MustBeConnected
		{
			get { return mustBeConnected; }
			set { mustBeConnected = value; }
		}

		/// <summary>If true, the command is written to the record file when it succeeds</summary>
		public virtual bool Recordable
		{
			get { return true; }
		}

		/// <summary>
		/// Splits the arguments into file names at white space; a name in double
		/// quotes is kept whole, without its quotes.
		/// </summary>
		protected string[] FilenameSplitter(string args)
		{
			ArrayList names = new ArrayList();
			StringBuilder name = new StringBuilder();
			bool quoted = false;
			foreach (char c in args)
			{
				if (c == '"')
					quoted = !quoted;
				else if (char.IsWhiteSpace(c) && !quoted)
				{
					if (name.Length > 0)
						names.Add(name.ToString());
					name.Length = 0;
				}
				else
					name.Append(c);
			}
			if (name.Length > 0)
				names.Add(name.ToString());
			return (string[]) names.ToArray(typeof(string));
		}
	}
}
