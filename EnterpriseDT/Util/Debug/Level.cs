namespace EnterpriseDT.Util.Debug
{
	/// <summary>
	/// A logging level. A statement is written when its level is at or below
	/// <c>Logger.CurrentLevel</c>; higher numbers are more verbose.
	/// </summary>
	public class Level
	{
		/// <summary>No logging</summary>
		public static readonly Level OFF = new Level(0, "OFF");
		/// <summary>Fatal errors only</summary>
		public static readonly Level FATAL = new Level(1, "FATAL");
		/// <summary>Errors</summary>
		public static readonly Level ERROR = new Level(2, "ERROR");
		/// <summary>Warnings</summary>
		public static readonly Level WARN = new Level(3, "WARN");
		/// <summary>Information</summary>
		public static readonly Level INFO = new Level(4, "INFO");
		/// <summary>Debugging</summary>
		public static readonly Level DEBUG = new Level(5, "DEBUG");
		/// <summary>Everything</summary>
		public static readonly Level ALL = new Level(6, "ALL");

		private int level;
		private string name;

		private Level(int level, string name)
		{
			this.level = level;
			this.name = name;
		}

		/// <summary>The level's number</summary>
		public int GetLevel()
		{
			return level;
		}

		/// <summary>The level's name</summary>
		public override string ToString()
		{
			return name;
		}
	}
}
