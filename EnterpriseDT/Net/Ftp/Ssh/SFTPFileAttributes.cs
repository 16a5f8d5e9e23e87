using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// SFTP version 3 file attributes: each field is present only when its flag is set
	/// </summary>
	public class SFTPFileAttributes
	{
		internal const uint SSH_FILEXFER_ATTR_SIZE = 0x00000001;
		internal const uint SSH_FILEXFER_ATTR_UIDGID = 0x00000002;
		internal const uint SSH_FILEXFER_ATTR_PERMISSIONS = 0x00000004;
		internal const uint SSH_FILEXFER_ATTR_ACMODTIME = 0x00000008;
		internal const uint SSH_FILEXFER_ATTR_EXTENDED = 0x80000000;

		/// <summary>File type bits of the permissions (POSIX st_mode)</summary>
		internal const int S_IFMT = 0xF000;
		internal const int S_IFDIR = 0x4000;
		internal const int S_IFREG = 0x8000;
		internal const int S_IFLNK = 0xA000;

		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Each bit says whether its field was read or set. Only fields with their bit set are
		/// written by ToByteArray.
		/// </summary>
		private uint flags;
		private long size;
		private int uid, gid;
		private int permissions;
		private uint atime, mtime;
		private bool isDirectory;

		public SFTPFileAttributes()
		{
		}

		/// <summary>
		/// Reads version 3 attributes
		/// </summary>
		public SFTPFileAttributes(SSHDataReader reader)
		{
			// The field order is fixed: flags, size, uid and gid, permissions, times, then
			// extended pairs.
			flags = reader.ReadUInt32();
			if ((flags & SSH_FILEXFER_ATTR_SIZE) != 0)
				size = reader.ReadInt64();
			if ((flags & SSH_FILEXFER_ATTR_UIDGID) != 0)
			{
				uid = reader.ReadInt32();
				gid = reader.ReadInt32();
			}
			if ((flags & SSH_FILEXFER_ATTR_PERMISSIONS) != 0)
			{
				permissions = reader.ReadInt32();
				// Without the permissions field, isDirectory stays false unless set through
				// IsDirectory.
				isDirectory = (permissions & S_IFMT) == S_IFDIR;
			}
			if ((flags & SSH_FILEXFER_ATTR_ACMODTIME) != 0)
			{
				atime = reader.ReadUInt32();
				mtime = reader.ReadUInt32();
			}
			if ((flags & SSH_FILEXFER_ATTR_EXTENDED) != 0)
			{
				int count = reader.ReadInt32();
				// Extended name/value pairs are read and discarded, so ToByteArray clears that
				// bit.
				for (int i = 0; i < count; i++)
				{
					reader.ReadString();
					reader.ReadString();
				}
			}
		}

		/// <summary>
		/// The attributes as sent: only fields that were set
		/// </summary>
		public byte[] ToByteArray()
		{
			using (SSH2DataWriter w = new SSH2DataWriter())
			{
				w.Write(flags & ~SSH_FILEXFER_ATTR_EXTENDED);
				if ((flags & SSH_FILEXFER_ATTR_SIZE) != 0)
					w.Write(size);
				if ((flags & SSH_FILEXFER_ATTR_UIDGID) != 0)
				{
					w.Write(uid);
					w.Write(gid);
				}
				if ((flags & SSH_FILEXFER_ATTR_PERMISSIONS) != 0)
					w.Write(permissions);
				if ((flags & SSH_FILEXFER_ATTR_ACMODTIME) != 0)
				{
					w.Write(atime);
					w.Write(mtime);
				}
				return w.ToByteArray();
			}
		}

		public bool IsDirectory
		{
			get { return isDirectory; }
			set { isDirectory = value; }
		}

		public bool IsFile
		{
			// With permissions, this is true only for the regular-file type bits. Without them, it
			// is true for anything not marked as a directory.
			get { return (flags & SSH_FILEXFER_ATTR_PERMISSIONS) != 0 ? (permissions & S_IFMT) == S_IFREG : !isDirectory; }
		}

		public bool IsSymlink
		{
			get { return (permissions & S_IFMT) == S_IFLNK; }
		}

		/// <summary>
		/// Numeric user id, as text ("" when not known); setting it sends it with the group
		/// </summary>
		public string User
		{
			get { return (flags & SSH_FILEXFER_ATTR_UIDGID) != 0 ? uid.ToString() : ""; }
			// Throws FormatException for non-numeric text. Setting User alone also sends gid as it
			// stands, 0 if never set.
			set { uid = int.Parse(value); flags |= SSH_FILEXFER_ATTR_UIDGID; }
		}

		public string Group
		{
			get { return (flags & SSH_FILEXFER_ATTR_UIDGID) != 0 ? gid.ToString() : ""; }
			set { gid = int.Parse(value); flags |= SSH_FILEXFER_ATTR_UIDGID; }
		}

		/// <summary>
		/// POSIX mode bits, file type included
		/// </summary>
		public int Permissions
		{
			get { return permissions; }
			set { permissions = value; flags |= SSH_FILEXFER_ATTR_PERMISSIONS; }
		}

		public long Size
		{
			get { return size; }
			set { size = value; flags |= SSH_FILEXFER_ATTR_SIZE; }
		}

		public DateTime ModifiedTime
		{
			// mtime is seconds since 1970 UTC, shown in local time. For example, 86400 is 2 Jan
			// 1970 00:00 UTC.
			get { return Epoch.AddSeconds(mtime).ToLocalTime(); }
			set
			{
				// Fractions of a second are dropped.
				mtime = (uint)(value.ToUniversalTime() - Epoch).TotalSeconds;
				// When no times were set, atime takes the same value so the pair is not sent with
				// atime 0.
				if ((flags & SSH_FILEXFER_ATTR_ACMODTIME) == 0)
					atime = mtime;
				flags |= SSH_FILEXFER_ATTR_ACMODTIME;
			}
		}

		public bool HasModifiedTime
		{
			get { return (flags & SSH_FILEXFER_ATTR_ACMODTIME) != 0; }
		}

		/// <summary>
		/// e.g. "drwxr-xr-x"
		/// </summary>
		public string PermissionString
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				// 'd' follows isDirectory, not the type bits.
				sb.Append(isDirectory ? 'd' : (IsSymlink ? 'l' : '-'));
				string rwx = "rwxrwxrwx";
				for (int i = 0; i < 9; i++)
					sb.Append((permissions & (1 << (8 - i))) != 0 ? rwx[i] : '-');
				return sb.ToString();
			}
		}

		/// <summary>
		/// Modified time as a listing shows it, e.g. "May 09 13:21"
		/// </summary>
		public string ModifiedTimeString
		{
			get { return HasModifiedTime ? ModifiedTime.ToString("MMM dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : ""; }
		}

		public override string ToString()
		{
			return "size=" + size + ",uid=" + User + ",gid=" + Group + ",perm=" + PermissionString + ",mtime=" + ModifiedTimeString;
		}
	}
}
