using System;

namespace EnterpriseDT.Util
{
	/// <summary>
	/// Joins and splits remote paths, whose parts are separated by '/'.
	/// </summary>
	public class PathUtil
	{
		private const char Separator = '/';

		/// <summary>
		/// True if the path starts at the root.
		/// </summary>
		public static bool IsAbsolute(string path)
		{
			return path != null && path.StartsWith("/");
		}

		/// <summary>
		/// Joins two paths with one separator; an empty part gives the other.
		/// </summary>
		public static string Combine(string first, string second)
		{
			if (first == null || first.Length == 0)
				return second;
			if (second == null || second.Length == 0)
				return first;
			return first.TrimEnd(Separator) + Separator + second.TrimStart(Separator);
		}

		/// <summary>
		/// The path as seen from the root: an absolute path as it is, a relative one
		/// joined to the directory.
		/// </summary>
		public static string GetAbsolutePath(string directory, string path)
		{
			if (IsAbsolute(path))
				return path;
			return Combine(directory, path);
		}

		/// <summary>
		/// The last part of the path ("c" for "/a/b/c" and "/a/b/c/").
		/// </summary>
		public static string GetFileName(string path)
		{
			if (path == null)
				return null;
			string trimmed = path.Length > 1 ? path.TrimEnd(Separator) : path;
			int i = trimmed.LastIndexOf(Separator);
			return i >= 0 && trimmed.Length > 1 ? trimmed.Substring(i + 1) : trimmed;
		}

		/// <summary>
		/// The path of the directory that holds the last part ("/a/b" for "/a/b/c"; "/" for "/c";
		/// "" for "c").
		/// </summary>
		public static string GetFolderPath(string path)
		{
			if (path == null)
				return null;
			string trimmed = path.Length > 1 ? path.TrimEnd(Separator) : path;
			int i = trimmed.LastIndexOf(Separator);
			if (i < 0)
				return "";
			if (i == 0)
				return "/";
			return trimmed.Substring(0, i);
		}
	}
}
