namespace EnterpriseDT.Util.Debug
{
	/// <summary>
	/// Supplies the tag that is written in front of every log statement made
	/// on the thread that set it with <c>Logger.SetTag</c>.
	/// </summary>
	public interface ILogTag
	{
		/// <summary>The tag's text</summary>
		string GetLogTag();
	}
}
