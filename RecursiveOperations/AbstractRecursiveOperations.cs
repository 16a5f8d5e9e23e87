using System;
using System.Collections;
using System.IO;
using System.Threading;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace RecursiveOperations
{
	/// <summary>
	/// Operations on many files and on directory trees (recursive listing, upload, download and
	/// delete), written once over the single-file operations a subclass supplies. Remote
	/// directories are entered with a change of working directory, which is put back afterwards.
	/// </summary>
	internal abstract class AbstractRecursiveOperations
	{
		private Logger log = Logger.GetLogger("RecursiveOperations");

		private bool sleepEnabled = false;

		private int countBeforeSleep = 100;

		private int sleepTime = 60;

		private int transferCount = 0;

		/// <summary>
		/// Text file extensions transferred in ASCII when the transfer mode is detected.
		/// </summary>
		private static string[] asciiExtensions = { ".txt", ".htm", ".html", ".xml", ".csv", ".ini", ".log", ".cfg", ".conf", ".css", ".js" };

		/// <summary>
		/// Whether to sleep for SleepTime seconds after every CountBeforeSleep transfers.
		/// </summary>
		public bool SleepEnabled
		{
			get { return sleepEnabled; }
			set { sleepEnabled = value; }
		}

		/// <summary>
		/// Number of transfers between sleeps.
		/// </summary>
		public int CountBeforeSleep
		{
			get { return countBeforeSleep; }
			set { countBeforeSleep = value; }
		}

		/// <summary>
		/// Seconds spent sleeping.
		/// </summary>
		public int SleepTime
		{
			get { return sleepTime; }
			set { sleepTime = value; }
		}

		#region Single-file operations of the subclass

		protected abstract string GetWorkingDirectory();

		protected abstract void ChangeDirectory(string directory);

		protected abstract FTPFile[] ListDirectory(string directory);

		protected abstract void CreateDirectory(string directory);

		protected abstract void DeleteDirectory(string directory);

		protected abstract void DeleteFile(string remoteFile);

		protected abstract void UploadFile(string localPath, string remoteFile);

		protected abstract void DownloadFile(string localPath, string remoteFile);

		protected abstract FTPTransferType TransferType { get; set; }

		#endregion

		#region Listings

		/// <summary>
		/// Lists the directory and, through each directory's Children, all its subdirectories.
		/// Each entry's Path is the directory joined with its name.
		/// </summary>
		public FTPFile[] DirDetails(string directory)
		{
			return DirDetails(directory, (FileFilter)null);
		}

		/// <summary>
		/// As DirDetails(string), keeping only the files that match the wildcard (null or empty
		/// keeps all); directories are always kept.
		/// </summary>
		public FTPFile[] DirDetails(string directory, string wildcard)
		{
			FileFilter filter = (wildcard == null || wildcard.Length == 0) ? null : MakeFilter(wildcard);
			return DirDetails(directory, filter);
		}

		private FTPFile[] DirDetails(string directory, FileFilter filter)
		{
			log.Debug("Listing {0}", directory);
			ArrayList list = new ArrayList();
			foreach (FTPFile file in ListDirectory(directory))
			{
				if (IsDotEntry(file))
					continue;
				file.Path = PathUtil.Combine(directory, file.Name);
				if (file.Dir)
				{
					file.Children = DirDetails(file.Path, filter);
					list.Add(file);
				}
				else if (filter == null || filter(file))
					list.Add(file);
			}
			return (FTPFile[])list.ToArray(typeof(FTPFile));
		}

		/// <summary>
		/// Lists a local directory as FTPFile entries whose Path is the full local path; with
		/// includeSubdirs each directory's Children holds its own listing.
		/// </summary>
		public FTPFile[] LocalDirDetails(string directory, bool includeSubdirs)
		{
			ArrayList list = new ArrayList();
			foreach (string dir in Directory.GetDirectories(directory))
			{
				FTPFile file = new FTPFile(dir, 0, true, Directory.GetLastWriteTime(dir));
				if (includeSubdirs)
					file.Children = LocalDirDetails(dir, true);
				list.Add(file);
			}
			foreach (string path in Directory.GetFiles(directory))
				list.Add(LocalFile(path));
			return (FTPFile[])list.ToArray(typeof(FTPFile));
		}

		#endregion

		#region Uploads

		public void PutFilesIntoCurrentDir(string localDir, string wildcard, bool detectTransferMode)
		{
			PutFilesIntoCurrentDir(localDir, MakeFilter(wildcard), detectTransferMode);
		}

		/// <summary>
		/// Uploads the files (not the directories) of localDir that pass the filter into the current
		/// remote directory.
		/// </summary>
		public void PutFilesIntoCurrentDir(string localDir, FileFilter filter, bool detectTransferMode)
		{
			foreach (string path in Directory.GetFiles(localDir))
			{
				FTPFile file = LocalFile(path);
				if (filter != null && !filter(file))
					continue;
				log.Debug("Uploading {0}", path);
				Transfer(file.Name, detectTransferMode, delegate { UploadFile(path, file.Name); });
			}
		}

		public void Put(string localDir, string remoteDir, string wildcard, bool detectTransferMode, bool recurse)
		{
			Put(localDir, remoteDir, MakeFilter(wildcard), detectTransferMode, recurse);
		}

		/// <summary>
		/// Uploads the matching files of localDir into remoteDir, which is created if missing; with
		/// recurse each local subdirectory goes into a remote subdirectory of the same name.
		/// </summary>
		public void Put(string localDir, string remoteDir, FileFilter filter, bool detectTransferMode, bool recurse)
		{
			string cwd = GetWorkingDirectory();
			try
			{
				EnterRemoteDirectory(remoteDir, true);
				PutFilesIntoCurrentDir(localDir, filter, detectTransferMode);
				if (recurse)
				{
					foreach (string dir in Directory.GetDirectories(localDir))
						Put(dir, Path.GetFileName(dir), filter, detectTransferMode, true);
				}
			}
			finally
			{
				ChangeDirectory(cwd);
			}
		}

		#endregion

		#region Downloads

		public void GetFilesFromCurrentDir(string localDir, string wildcard, bool detectTransferMode)
		{
			GetFilesFromCurrentDir(localDir, MakeFilter(wildcard), detectTransferMode);
		}

		/// <summary>
		/// Downloads the files (not the directories) of the current remote directory that pass the
		/// filter into localDir, which is created if missing.
		/// </summary>
		public void GetFilesFromCurrentDir(string localDir, FileFilter filter, bool detectTransferMode)
		{
			Directory.CreateDirectory(localDir);
			foreach (FTPFile file in ListDirectory(""))
			{
				if (file.Dir || (filter != null && !filter(file)))
					continue;
				string localPath = Path.Combine(localDir, file.Name);
				log.Debug("Downloading {0}", file.Name);
				Transfer(file.Name, detectTransferMode, delegate { DownloadFile(localPath, file.Name); });
			}
		}

		public void Get(string localDir, string remoteDir, string wildcard, bool detectTransferMode, bool recurse)
		{
			Get(localDir, remoteDir, MakeFilter(wildcard), detectTransferMode, recurse);
		}

		/// <summary>
		/// Downloads the matching files of remoteDir into localDir; with recurse each remote
		/// subdirectory goes into a local subdirectory of the same name.
		/// </summary>
		public void Get(string localDir, string remoteDir, FileFilter filter, bool detectTransferMode, bool recurse)
		{
			string cwd = GetWorkingDirectory();
			try
			{
				EnterRemoteDirectory(remoteDir, false);
				GetFilesFromCurrentDir(localDir, filter, detectTransferMode);
				if (recurse)
				{
					foreach (FTPFile file in ListDirectory(""))
					{
						if (file.Dir && !IsDotEntry(file))
							Get(Path.Combine(localDir, file.Name), file.Name, filter, detectTransferMode, true);
					}
				}
			}
			finally
			{
				ChangeDirectory(cwd);
			}
		}

		#endregion

		#region Deletes

		public void DeleteFilesCurrentDir(string wildcard)
		{
			DeleteFilesCurrentDir(MakeFilter(wildcard));
		}

		/// <summary>
		/// Deletes the files (not the directories) of the current remote directory that pass the
		/// filter.
		/// </summary>
		public void DeleteFilesCurrentDir(FileFilter filter)
		{
			foreach (FTPFile file in ListDirectory(""))
			{
				if (file.Dir || (filter != null && !filter(file)))
					continue;
				log.Debug("Deleting {0}", file.Name);
				DeleteFile(file.Name);
			}
		}

		public void DeleteFiles(string remoteDir, string wildcard, bool recurse)
		{
			DeleteFiles(remoteDir, MakeFilter(wildcard), recurse);
		}

		/// <summary>
		/// Deletes the matching files of remoteDir and, with recurse, of its subdirectories; the
		/// directories themselves stay.
		/// </summary>
		public void DeleteFiles(string remoteDir, FileFilter filter, bool recurse)
		{
			string cwd = GetWorkingDirectory();
			try
			{
				EnterRemoteDirectory(remoteDir, false);
				DeleteFilesCurrentDir(filter);
				if (recurse)
				{
					foreach (FTPFile file in ListDirectory(""))
					{
						if (file.Dir && !IsDotEntry(file))
							DeleteFiles(file.Name, filter, true);
					}
				}
			}
			finally
			{
				ChangeDirectory(cwd);
			}
		}

		/// <summary>
		/// Deletes remoteDir with everything in it.
		/// </summary>
		public void Delete(string remoteDir)
		{
			string cwd = GetWorkingDirectory();
			try
			{
				ChangeDirectory(remoteDir);
				foreach (FTPFile file in ListDirectory(""))
				{
					if (IsDotEntry(file))
						continue;
					if (file.Dir)
						Delete(file.Name);
					else
						DeleteFile(file.Name);
				}
			}
			finally
			{
				ChangeDirectory(cwd);
			}
			log.Debug("Removing directory {0}", remoteDir);
			DeleteDirectory(remoteDir);
		}

		#endregion

		#region Helpers

		private delegate void TransferAction();

		/// <summary>
		/// Runs one transfer, in ASCII or binary by the file's extension when the mode is detected
		/// (the previous mode is put back), then sleeps if this transfer completes a sleep count.
		/// </summary>
		private void Transfer(string name, bool detectTransferMode, TransferAction action)
		{
			FTPTransferType previousType = TransferType;
			if (detectTransferMode)
				TransferType = IsAscii(name) ? FTPTransferType.ASCII : FTPTransferType.BINARY;
			try
			{
				action();
			}
			finally
			{
				if (detectTransferMode && TransferType != previousType)
					TransferType = previousType;
			}
			transferCount++;
			if (sleepEnabled && countBeforeSleep > 0 && transferCount % countBeforeSleep == 0)
			{
				log.Debug("Sleeping {0} seconds after {1} transfers", sleepTime, transferCount);
				Thread.Sleep(sleepTime * 1000);
			}
		}

		/// <summary>
		/// Changes into the remote directory (null or empty stays where it is), creating it first
		/// if asked to and changing into it fails.
		/// </summary>
		private void EnterRemoteDirectory(string remoteDir, bool create)
		{
			if (remoteDir == null || remoteDir.Length == 0)
				return;
			try
			{
				ChangeDirectory(remoteDir);
			}
			catch (Exception ex)
			{
				if (!create)
					throw;
				log.Debug("Creating directory {0} ({1})", remoteDir, ex.Message);
				CreateDirectory(remoteDir);
				ChangeDirectory(remoteDir);
			}
		}

		private static bool IsAscii(string name)
		{
			string ext = Path.GetExtension(name).ToLower();
			return Array.IndexOf(asciiExtensions, ext) >= 0;
		}

		private static bool IsDotEntry(FTPFile file)
		{
			return file.Name == "." || file.Name == "..";
		}

		private static FileFilter MakeFilter(string wildcard)
		{
			return new FileFilter(new WildcardFilter(wildcard).Accept);
		}

		private static FTPFile LocalFile(string path)
		{
			FileInfo info = new FileInfo(path);
			return new FTPFile(path, info.Length, false, info.LastWriteTime);
		}

		#endregion
	}
}
