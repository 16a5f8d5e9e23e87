using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A file or directory in a listing: its name, path, size, last write time and,
	/// for a directory listed recursively, its children.
	/// </summary>
	public class FTPFile
	{
		private string name;
		private string path;
		private long size;
		private bool dir;
		private DateTime lastModified;
		private FTPFile[] children;

		/// <summary>
		/// Creates an entry.
		/// </summary>
		/// <param name="name">the name, or a path whose last part is the name</param>
		/// <param name="size">the size in bytes</param>
		/// <param name="isDir">true for a directory</param>
		/// <param name="lastModified">when it was last written</param>
		public FTPFile(string name, long size, bool isDir, DateTime lastModified)
		{
			this.Path = name;
			this.size = size;
			this.dir = isDir;
			this.lastModified = lastModified;
		}

		/// <summary>
		/// The name (the last part of <see cref="Path"/>).
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// The path; setting it also sets <see cref="Name"/>.
		/// </summary>
		public string Path
		{
			get { return path; }
			set
			{
				path = value;
				name = EnterpriseDT.Util.PathUtil.GetFileName(value);
			}
		}

		/// <summary>
		/// The size in bytes.
		/// </summary>
		public long Size
		{
			get { return size; }
			set { size = value; }
		}

		/// <summary>
		/// When the file was last written.
		/// </summary>
		public DateTime LastModified
		{
			get { return lastModified; }
			set { lastModified = value; }
		}

		/// <summary>
		/// True for a directory.
		/// </summary>
		public bool Dir
		{
			get { return dir; }
		}

		/// <summary>
		/// The entries of a directory listed recursively (null if not listed).
		/// </summary>
		public FTPFile[] Children
		{
			get { return children; }
			set { children = value; }
		}

		public override string ToString()
		{
			return (dir ? "d " : "- ") + size + " " + lastModified.ToString("yyyy-MM-dd HH:mm:ss") + " " + name;
		}
	}
}
