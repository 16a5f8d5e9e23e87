namespace EnterpriseDT.Net.Ftp
{
  /// <summary>
  /// Thrown when a file integrity check fails.
  /// </summary>
  [System.Serializable()]
	public class FTPIntegrityCheckException : FTPException 
  {
		/// <summary>
		/// Default constructor.
		/// </summary>
		public FTPIntegrityCheckException(string message) : base(message) 
    {
		}
	}
}
