namespace EnterpriseDT.Util.Debug
{
	/// <summary>
	/// Log levels by name, as read by <see cref="LogLevelHelper"/>.
	/// </summary>
	public enum LogLevel
	{
		Off,
		Fatal,
		Error,
		Warning,
		Information,
		Debug,
		All
	}
}
