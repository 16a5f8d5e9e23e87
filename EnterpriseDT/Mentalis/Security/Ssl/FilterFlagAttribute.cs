using System;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// Marker attribute.
	/// </summary>
	public class FilterFlagAttribute : Attribute
	{
		/// <summary>
		/// Creates a new FilterFlagAttribute object.
		/// </summary>
		/// <remarks>
		/// Creates a new FilterFlagAttribute object.
		/// </remarks>
		public FilterFlagAttribute() : base()
		{
		}
	}
}
