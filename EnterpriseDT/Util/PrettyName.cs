/*
 * Turns identifier-style names into readable text. Mixed-case names get a space at each
 * lower-to-upper boundary and before a digit run. Names made only of capitals, digits and
 * underscores instead get underscores turned into spaces and runs of capitals lowered. The two
 * removal helpers keep or drop each character by whether it appears in a caller-given set.
 */
using System;
using System.Text;

namespace EnterpriseDT.Util
{
	public class PrettyName
	{
		public static string GetPrettyName(string rawName)
		{
			return GetPrettyName(rawName, false);
		}

		public static string GetPrettyName(
												String rawName, bool allowConsecutiveCaps)
		{
			if(rawName.Length == 0)
				return "";
			StringBuilder buf = new StringBuilder();
			// The first character is copied as is in both paths, so a leading lowercase letter
			// stays lowercase.
			buf.Append(rawName[0]);
			if(!IsAllCaps(rawName))
			{
				for (int i = 1; i < rawName.Length; i++)
				{
					// The digit branch needs i < Length - 1, so a lone trailing digit gets no
					// space: "item2" stays "item2", while "page12" becomes "page 12".
					if(Char.IsLower(rawName[i - 1]) && Char.IsUpper(rawName[i]))
						buf.Append(' ');
					else if (
						i < rawName.Length - 1 &&
						!Char.IsDigit(rawName[i - 1]) &&
						Char.IsDigit(rawName[i]))
					{
						buf.Append(' ');
					}
					buf.Append(rawName[i]);
				}
			}
			else
			{
				for (int i = 1; i < rawName.Length; i++)
				{
					// The test reads the original string, not buf, so "MAX_SIZE" gives "Max Size":
					// the S follows '_', not a capital, and stays upper.
					if (
						!allowConsecutiveCaps &&
						Char.IsUpper(rawName[i - 1]) &&
						Char.IsUpper(rawName[i]))
					{
						buf.Append(Char.ToLower(rawName[i]));
					}
					else if (rawName[i] == '_')
						buf.Append(' ');
					else
						buf.Append(rawName[i]);
				}
			}
			return buf.ToString();
		}

		static bool IsAllCaps(String s)
		{
			foreach (char c in s.ToCharArray())
			{
				if(!Char.IsUpper(c) && !Char.IsDigit(c) && c != '_')
					return false;
			}
			return true;
		}


		/// <summary>
		/// Removes any reserved chars from the filename
		/// </summary>
		public static string RemoveReservedChars(string rawName, string reservedChars)
		{
			StringBuilder buf = new StringBuilder();
			for(int i = 0; i < rawName.Length; i++)
			{
				char c = rawName[i];
				// Every character found anywhere in reservedChars is dropped, and the rest keep
				// their order.
				if(reservedChars.IndexOf(c.ToString()) < 0)
				{
					buf.Append(c);
				}
			}
			return buf.ToString();
		}



		/// <summary>
		/// Removes any non alpha numeric chars from the filename
		/// </summary>
		public static string RemoveNonAlphaNumChars(string rawName)
		{
			return RemoveNonAlphaNumChars(rawName, "");
		}


		/// <summary>
		/// Removes any non alpha numeric chars from the filename
		/// @param rawName The original string
		/// @param additionalAllowedChars Additional chars to allow besides alphanumeric
		/// </summary>
		public static string RemoveNonAlphaNumChars(
			string rawName, string additionalAllowedChars)
		{
			StringBuilder buf = new StringBuilder();
			for(int i = 0; i < rawName.Length; i++)
			{
				char c = rawName[i];
				// Char.IsLetterOrDigit covers Unicode letters and digits, so accented letters and
				// non-Latin digits are kept.
				if(
					Char.IsLetterOrDigit(c) ||
					additionalAllowedChars.IndexOf(c.ToString()) >= 0)
				{
					buf.Append(c);
				}
			}
			return buf.ToString();
		}
	}
}
