namespace EnterpriseDT.Net.Ftp
{
  using System;
  using System.IO;

  /// <summary>
  /// An exception thrown for control channel IO errors.
  /// </summary>
  [Serializable()]
	public class ControlChannelIOException : IOException 
	{
		/// <summary>
		/// Creates a ControlChannelIOException.
		/// </summary>
		public ControlChannelIOException() 
		{
		}

		/// <summary>
		/// Creates a ControlChannelIOException with the 
		/// specified description.
		/// </summary>
		/// <param name="message">Description of the error.</param>
		public ControlChannelIOException(String message) : base(message) 
		{
		}
	}
}
