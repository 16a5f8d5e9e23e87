namespace EnterpriseDT.Net.Ftp
{
  using System;

  /// <summary>
  /// Exception thrown when the parse method should be
  /// called again with another listing line.
  /// </summary>
  [Serializable()]
	public class RestartParsingException : System.ApplicationException
	{
		/// <summary>
		/// Creates new instance of RestartParsingException.
		/// </summary>
		public RestartParsingException() : base() {}
	}
}
