using System;

namespace EnterpriseDT.Util.License
{
	/// <summary>
	/// Thrown when a problem with the license is detected.
	/// </summary>
	[Serializable()] 
	public class NORREMEXLicenseException : ApplicationException 
	{
		/// <summary>Returned for those exceptions where no specific reason was given</summary>
		public const int NO_REASON = 0;

		/// <summary>
		/// An invalid license was supplied to a PRO or EXPRESS product
		/// </summary>
		public const int INVALID_KEY = 1;

		/// <summary>
		/// An expired license was supplied to a PRO or Express product
		/// </summary>
		public const int LICENSE_EXPIRED = 2;

		/// <summary>
		/// An attempt was made to use a license from a different product
		/// </summary>
		public const int WRONG_PRODUCT = 3;

		/// <summary>
		/// An attempt was made to instantiate a PRO of Express product which did not specify a license.
		/// If no valid license is specified, and attempt is made to instantiate a trial copy.  
		/// If the assembly containing the License class is not capable of generating license 
		/// a trial, this exception is thrown.
		/// </summary>
		public const int NO_LICENSE_KEY = 4;

		/// <summary>
		/// Attempt to generate a product license from a trial assembly
		/// </summary>
		public const int PROD_LICENSE_TRIAL_ASSEMBLY = 5;

		/// <summary>
		/// Get the reason for the exception
		/// </summary>
		public int Reason 
		{
			// One of the constants above, 0 to 5. Neither constructor checks the value, so other
			// integers pass through unchanged.
			get{ return reason; }
		}

		private int reason = NO_REASON;
			
		/// <summary>
		/// Construct an exception with the given message
		/// </summary>
		/// <param name="msg">The error message</param>
		public NORREMEXLicenseException(String msg)
			: base(msg)
		{
			// Without an explicit reason, callers see NO_REASON (0) rather than a specific cause.
			reason = NO_REASON;
		}

		/// <summary>
		/// Construct an exception with the given message and reason
		/// </summary>
		/// <param name="msg">The error message</param>
		/// <param name="reason">The reason for this exception</param>
		public NORREMEXLicenseException(String msg, int reason)
			: base(msg)
		{
			this.reason = reason;
		}
	}
}
