/*
 * Converts between product enum values, product key strings and a three-element flag array.
 * FlagsFromProductName puts the caller's bool in position 0 and encodes the product in positions 1
 * and 2. ProductFromFlags reads only those two positions back into a product, and ProductKeyName
 * maps a product to its key string.
 */
using System;
using EnterpriseDT.Util.License;

namespace LicenseProducts
{
	/// @exclude
	/// <summary>
	/// Utilities class for licensing system
	/// </summary>
	internal class ProductFactory{
		internal static readonly System.String ProProductKey = "edtftpnetpro";
		internal static readonly System.String ExpressProductKey = "edtftpnetexpress";
		internal static readonly System.String CompactProductKey   = "edtftpnetcompact";

		/// <summary>
		/// Gets the product from the flags in the second and third positions.
		/// </summary>
		internal static NorremexProduct ProductFromFlags(bool[] a)
		{
			// The array needs at least three elements. Both true and both false give PRO, so these
			// four tests cover every combination of a[1] and a[2].
			if (a[1] && a[2])
				return NorremexProduct.NorremexFTPnetPRO;
			if (!a[1] && !a[2])
				return NorremexProduct.NorremexFTPnetPRO;
			if (a[1] && !a[2])
				return NorremexProduct.NorremexFTPnetExpress;
			if (!a[1] && a[2])
				return NorremexProduct.NorremexFTPnetCompact;

			// should never get here
			throw new System.ApplicationException("Failed to obtain product name from license key (invalid flags)");
		}

		internal static System.String ProductKeyName(NorremexProduct a)
		{
			if (a.Equals(NorremexProduct.NorremexFTPnetPRO))
				return ProProductKey;
			if (a.Equals(NorremexProduct.NorremexFTPnetExpress))
				return ExpressProductKey;
			if (a.Equals(NorremexProduct.NorremexFTPnetCompact))
				return CompactProductKey;
			// Any enum value not matched above yields null.
			return null;
		}

		internal static bool[] FlagsFromProductName(System.String a, bool b)
		{
			bool[] c = new bool[3];
			c[0] = b;

			// The == operator on strings compares values, so an unrecognised name, including null,
			// reaches the exception. For example, "edtftpnetexpress" with b false gives {false,
			// true, false}.
			if (a == ProProductKey)
			{
				c[1] = true;
				c[2] = true;
			}
			else if (a == ExpressProductKey)
			{
				c[1] = true;
				c[2] = false;
			}
			else if (a == CompactProductKey)
			{
				c[1] = false;
				c[2] = true;
			}
			else
			{
				throw new System.ApplicationException("Unknown product '" + a + "'");
			}

			return c;
		}
	}
}
