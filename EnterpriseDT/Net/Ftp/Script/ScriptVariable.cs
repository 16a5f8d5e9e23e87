using System;

namespace EnterpriseDT.Net.Ftp.Script
{
	/// <summary>
	/// A named value held by the <see cref="ScriptEngine"/>, set with 'set' and shown with 'echo'.
	/// </summary>
	public class ScriptVariable
	{
		private string name;
		private string value;

		public ScriptVariable(string name, string value)
		{
			this.name = name;
			this.value = value;
		}

		public string Name
		{
			get { return name; }
		}

		public string Value
		{
			get { return value; }
		}
	}
}
