using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// SFTP client: the file operations go through the SFTP subsystem of an SSH connection
	/// </summary>
	public class SSHFTPClient : SSHClientBase
	{
		private static Logger log = Logger.GetLogger("SSHFTPClient");

		private Encoding filenameEncoding = Encoding.UTF8;
		private string umask = "0022";
		private string defaultPermissions = "0777";
		private LineTerminatorType serverLineTerminator = LineTerminatorType.Automatic;
		private int maxQueuedReadRequests = 32;
		private bool parallelTransferMode = true;

		internal SFTPSubsystem sftp;
		private string cwd;

		public SSHFTPClient()
		{
		}

		public Encoding FilenameEncoding
		{
			get { return filenameEncoding; }
			set
			{
				filenameEncoding = value;
				// Applied to a live subsystem at once; otherwise it is used at the next connect.
				if (sftp != null)
					sftp.FilenameEncoding = value;
			}
		}

		/// <summary>Octal mask taken from DefaultPermissions for files and directories made</summary>
		public string UMask { get { return umask; } set { umask = value; } }

		/// <summary>Octal permissions that UMask is applied to</summary>
		public string DefaultPermissions { get { return defaultPermissions; } }

		/// <summary>Kept with the settings; transfers are binary</summary>
		public LineTerminatorType ServerLineTerminator { get { return serverLineTerminator; } set { serverLineTerminator = value; } }

		/// <summary>Reads sent ahead of their replies during a Get</summary>
		public int MaxQueuedReadRequests { get { return maxQueuedReadRequests; } set { maxQueuedReadRequests = value; } }

		/// <summary>Writes of a Put are sent without waiting for each reply (checked in order later)</summary>
		public bool ParallelTransferMode { get { return parallelTransferMode; } set { parallelTransferMode = value; } }

		// ---------------------------------------------------------------- connection

		internal override void OnConnected()
		{
			// The store, receiver and subsystem are linked before the channel is opened, so
			// replies arriving during Initialize have somewhere to go.
			SFTPMessageStore store = new SFTPMessageStore(connection.Param.Timeout);
			SFTPChannelReceiver receiver = new SFTPChannelReceiver(store);
			sftp = new SFTPSubsystem(connection, connection.NextChannelId());
			receiver.SFTP = sftp;
			sftp.MessageStore = store;
			sftp.FilenameEncoding = filenameEncoding;
			connection.OpenSessionChannel(sftp, receiver, "subsystem", "sftp");
			sftp.Initialize();
			// The starting directory is the server's default, not a client setting.
			cwd = sftp.GetDefaultDirectory();
			log.Debug("SFTP subsystem open; directory " + cwd);
		}

		internal override void OnQuitting()
		{
			if (sftp != null && !sftp.IsClosed)
				sftp.Close();
			// Cleared even when the subsystem was already closed, so IsConnected-style checks see
			// no stale instance.
			sftp = null;
		}

		public override bool TestConnection()
		{
			if (!IsConnected)
				return false;
			try
			{
				sftp.GetAttributes(cwd);
				return true;
			}
			catch (Exception e)
			{
				log.Debug("TestConnection failed: " + e.Message);
				// Any failure, not only SFTP errors, counts as a lost connection.
				return false;
			}
		}

		/// <summary>
		/// path made absolute against the current directory
		/// </summary>
		private string Resolve(string path)
		{
			// "." maps straight to cwd without going through PathUtil.
			return path == "." ? cwd : PathUtil.GetAbsolutePath(cwd, path);
		}

		private int NewPermissions()
		{
			// Both strings are parsed as octal; a string that is not octal makes Convert throw.
			return Convert.ToInt32(defaultPermissions, 8) & ~Convert.ToInt32(umask, 8);
		}

		// ---------------------------------------------------------------- directories

		public override string Pwd()
		{
			CheckConnected();
			return cwd;
		}

		public override void ChDir(string dir)
		{
			CheckConnected();
			// The server makes the path absolute, so ".." and links are resolved there; cwd
			// changes only after the target is confirmed to be a directory.
			string path = sftp.GetAbsolutePath(Resolve(dir));
			if (!sftp.GetAttributes(path).IsDirectory)
				throw new SFTPException(dir + " is not a directory");
			cwd = path;
		}

		public override void CdUp()
		{
			ChDir("..");
		}

		public override void MkDir(string dir)
		{
			CheckConnected();
			sftp.MakeDirectory(Resolve(dir));
		}

		public override void RmDir(string dir)
		{
			CheckConnected();
			sftp.RemoveDirectory(Resolve(dir));
		}

		public override string[] Dir(string dirname, bool full)
		{
			List<string> names = new List<string>();
			foreach (SFTPFile f in List(Resolve(dirname), null))
				names.Add(full && f.LongName != null ? f.LongName : f.Name);
			return names.ToArray();
		}

		public override FTPFile[] DirDetails(string dirname, FTPFileCallback dirListCallback)
		{
			List<FTPFile> files = new List<FTPFile>();
			foreach (SFTPFile f in List(Resolve(dirname), dirListCallback))
				files.Add(ToFTPFile(f));
			return files.ToArray();
		}

		/// <summary>
		/// The entries of dir but "." and "..", and hidden ones only when ShowHiddenFiles;
		/// each batch is passed to callback as it arrives
		/// </summary>
		private List<SFTPFile> List(string dir, FTPFileCallback callback)
		{
			CheckConnected();
			List<SFTPFile> result = new List<SFTPFile>();
			SFTPFile d = sftp.OpenDirectory(dir);
			try
			{
				while (true)
				{
					ArrayList batch = new ArrayList();
					if (sftp.ListChildren(d, batch) == -1)
						break;
					List<FTPFile> infos = new List<FTPFile>();
					foreach (SFTPFile f in batch)
					{
						if (f.Name == "." || f.Name == ".." || (!ShowHiddenFiles && f.IsHidden()))
							continue;
						result.Add(f);
						infos.Add(ToFTPFile(f));
					}
					// The callback gets the filtered batch, which may be empty when every entry
					// was skipped.
					if (callback != null)
						callback(this, new FTPDirectoryListEventArgs(dir, infos.ToArray(), null));
				}
			}
			finally
			{
				// The directory handle is closed even if listing or the callback throws.
				sftp.CloseHandle(d.Handle);
			}
			return result;
		}

		private static FTPFile ToFTPFile(SFTPFile f)
		{
			SFTPFileAttributes a = f.Attributes;
			return new FTPFile(f.Name, a.Size, a.IsDirectory, a.ModifiedTime);
		}

		// ---------------------------------------------------------------- files

		public override void Delete(string remoteFile)
		{
			CheckConnected();
			sftp.RemoveFile(Resolve(remoteFile));
		}

		public override void Rename(string from, string to)
		{
			CheckConnected();
			sftp.RenameFile(Resolve(from), Resolve(to));
		}

		public override long Size(string remoteFile)
		{
			CheckConnected();
			return sftp.GetAttributes(Resolve(remoteFile)).Size;
		}

		public override DateTime ModTime(string remoteFile)
		{
			CheckConnected();
			return sftp.GetAttributes(Resolve(remoteFile)).ModifiedTime;
		}

		public override void SetModTime(string remoteFile, DateTime modTime)
		{
			CheckConnected();
			SFTPFileAttributes attrs = new SFTPFileAttributes();
			attrs.ModifiedTime = modTime;
			sftp.SetAttributes(Resolve(remoteFile), attrs);
		}

		public override bool Exists(string remoteFile)
		{
			CheckConnected();
			try
			{
				sftp.GetAttributes(Resolve(remoteFile));
				return true;
			}
			catch (SFTPException)
			{
				// Only SFTP errors mean the file is absent; other exceptions propagate.
				return false;
			}
		}

		/// <summary>
		/// Sets the permissions of path (e.g. 0644)
		/// </summary>
		public void ChMod(int permissions, string path)
		{
			CheckConnected();
			sftp.ChangePermissions(Resolve(path), permissions);
		}

		public void ChangeOwner(int ownerID, string path)
		{
			CheckConnected();
			sftp.ChangeOwner(Resolve(path), ownerID);
		}

		public void ChangeGroup(int groupID, string path)
		{
			CheckConnected();
			sftp.ChangeGroup(Resolve(path), groupID);
		}

		/// <summary>
		/// Makes linkPath a symbolic link to targetPath
		/// </summary>
		public void CreateSymbolicLink(string linkPath, string targetPath)
		{
			CheckConnected();
			// targetPath is passed as given, not resolved against cwd.
			sftp.CreateSymbolicLink(Resolve(linkPath), targetPath);
		}

		internal SoftwareIdentity GetServerIdentity(SoftwareIdentity clientIdentity)
		{
			CheckConnected();
			return sftp.GetServerIdentity(clientIdentity);
		}

		/// <summary>
		/// Sends command as the server's admin extension and returns its reply
		/// </summary>
		public string ExecuteAdminCommand(string command)
		{
			CheckConnected();
			OnCommandSent(command);
			string reply = sftp.AdminCommand(command);
			OnReplyReceived(reply);
			return reply;
		}

		public override uint GetRemoteCRC(string path, long offset, int length)
		{
			CheckConnected();
			return sftp.GetCrc(Resolve(path), offset, length);
		}

		// ---------------------------------------------------------------- transfers

		/// <summary>
		/// Reads the file with up to MaxQueuedReadRequests reads outstanding. After a short read
		/// (or end of file) the replies still queued are dropped and the rest is read one request
		/// at a time from where the data stopped.
		/// </summary>
		internal override void GetStream(Stream dest, string remoteFile)
		{
			string path = Resolve(remoteFile);
			// Each request asks for at most one packet's payload, so the whole reply fits in one
			// SFTP message.
			int chunk = Math.Min(TransferBufferSize, MaxPacketSize - SFTPSubsystem.MSG_OVERHEAD);
			long offset = resumeOffset, next = resumeOffset, lastNotified = 0;
			SFTPFile file = sftp.OpenFile(path, SshFxpOpen.FXF_READ, null);
			Queue<uint> pending = new Queue<uint>();
			byte[] buf = new byte[chunk];
			bool shortRead = false;
			try
			{
				while (true)
				{
					// Math.Max(1, ...) keeps one read in flight even when MaxQueuedReadRequests is
					// zero or negative; otherwise nothing would ever be sent.
					while (!shortRead && !cancelTransfer && pending.Count < Math.Max(1, maxQueuedReadRequests))
					{
						pending.Enqueue(sftp.SendReadRequest(file.Handle, next, chunk));
						next += chunk;
					}
					if (pending.Count == 0)
						break;
					// Every reply is received, even after a short read, so that no stale replies
					// are left in the message store for the next request.
					int n = sftp.ReceiveReadResponse(buf, 0, pending.Dequeue());
					// After a short read, later replies were for offsets past where the data
					// stopped, so their bytes are dropped and not written.
					if (shortRead)
						continue;
					if (n > 0)
					{
						dest.Write(buf, 0, n);
						offset += n;
						OnBytesTransferred(remoteFile, offset, resumeOffset, ref lastNotified, false);
					}
					// A reply shorter than chunk may be end of file or a partial read; the loop
					// below tells the two apart.
					if (n < chunk)
						shortRead = true;
				}
				int m;
				// Sequential reads from the last written offset until the server returns no data,
				// for example a 32 KB chunk answered with 10 KB and then 22 KB.
				while (shortRead && !cancelTransfer && (m = sftp.ReadFile(file.Handle, offset, buf, 0, chunk)) > 0)
				{
					dest.Write(buf, 0, m);
					offset += m;
					OnBytesTransferred(remoteFile, offset, resumeOffset, ref lastNotified, false);
				}
			}
			finally
			{
				sftp.CloseFile(file);
			}
			// The final notification is sent after the handle is closed, with the total offset
			// reached.
			OnBytesTransferred(remoteFile, offset, resumeOffset, ref lastNotified, true);
		}

		internal override long PutStream(Stream src, string remoteFile, bool append)
		{
			string path = Resolve(remoteFile);
			long offset = 0, lastNotified = 0;
			// When appending, offset starts at the existing size, so the returned count and
			// progress exclude bytes already on the server.
			if (append && Exists(path))
				offset = sftp.GetAttributes(path).Size;
			SFTPFileAttributes attrs = new SFTPFileAttributes();
			// New files get DefaultPermissions with UMask cleared, e.g. 0777 & ~0022 = 0755.
			attrs.Permissions = NewPermissions();
			SFTPFile file = sftp.OpenFile(path, SshFxpOpen.FXF_WRITE | SshFxpOpen.FXF_CREAT | (append ? SshFxpOpen.FXF_APPEND : SshFxpOpen.FXF_TRUNC), attrs);
			long start = offset;
			int chunk = Math.Min(TransferBufferSize, MaxPacketSize - SFTPSubsystem.MSG_OVERHEAD);
			byte[] buf = new byte[chunk];
			Queue<uint> pending = new Queue<uint>();
			try
			{
				int n;
				while (!cancelTransfer && (n = src.Read(buf, 0, buf.Length)) > 0)
				{
					if (parallelTransferMode)
					{
						pending.Enqueue(sftp.WriteFileAsync(file.Handle, offset, buf, 0, n));
						// A fresh buffer per queued write, so the next Read never fills an array
						// already passed to WriteFileAsync.
						buf = new byte[chunk];
						// Outstanding writes share the MaxQueuedReadRequests limit; the oldest
						// reply is checked once the queue is full, so errors surface in order.
						if (pending.Count >= Math.Max(1, maxQueuedReadRequests))
							sftp.VerifyRequestOK(pending.Dequeue());
					}
					else
						sftp.WriteFile(file.Handle, offset, buf, 0, n);
					offset += n;
					OnBytesTransferred(remoteFile, offset - start, start, ref lastNotified, false);
				}
				// All write replies are checked before the handle is closed; a failed write throws
				// here rather than being lost.
				while (pending.Count > 0)
					sftp.VerifyRequestOK(pending.Dequeue());
			}
			finally
			{
				sftp.CloseFile(file);
			}
			OnBytesTransferred(remoteFile, offset - start, start, ref lastNotified, true);
			return offset - start;
		}
	}
}
