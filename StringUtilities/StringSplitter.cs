/*
 * Splits a string on whitespace and drops empty or blank pieces, walking backward so removals
 * don't shift unvisited entries.
 */
using System;
using System.Collections;

namespace StringUtilities
{
	internal class StringSplitter
	{
		public static string[] SplitNonEmpty(string str)
		{
			ArrayList buf = new ArrayList(str.Split(null));

			for (int i = buf.Count - 1; i >= 0; i --)
				if (((string) buf[i]).Trim ().Length == 0)
					buf.RemoveAt (i);

			return (string[]) buf.ToArray (typeof (string));
		}
	}
}
