using System;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// The failure of a shell command, carried in its <see cref="CommandResult"/>.
	/// </summary>
	[Serializable]
	public class ScriptException : ApplicationException
	{
		public ScriptException(string message) : base(message)
		{
		}
	}
}
