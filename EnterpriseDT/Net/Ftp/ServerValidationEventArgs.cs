using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Handles the ValidatingServer events of the secure clients.
	/// </summary>
	public delegate void ServerValidationHandler(object sender, ServerValidationEventArgs e);

	/// <summary>
	/// Passed to a ValidatingServer handler, which sets IsValid to accept the server.
	/// </summary>
	public class ServerValidationEventArgs : FTPEventArgs
	{
		private bool isValid = false;

		/// <summary>
		/// Whether the server is accepted (false until the handler sets it)
		/// </summary>
		public bool IsValid
		{
			get
			{
				return isValid;
			}
			set
			{
				isValid = value;
			}
		}
	}
}
