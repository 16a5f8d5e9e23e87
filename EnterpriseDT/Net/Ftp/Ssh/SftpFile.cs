using System;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// Encapsulates a remote SFTP file, its attributes and its handle.
    /// Handles are represented by byte arrays.
    /// </summary>
    internal class SFTPFile
    {
        private static Logger logger = Logger.GetLogger("SFTPFile");

        private string filename;
        private string longname;
        private byte[] handle;
        private SFTPSubsystem sft;
        private SFTPFileAttributes attrs;
        private String path;

        public SFTPFile(String pathname, SFTPFileAttributes attrs, SFTPSubsystem sft)
            : this(pathname, null, attrs, sft)
        {

        }
        public SFTPFile(String pathname, String longname, SFTPFileAttributes attrs, SFTPSubsystem sft)
        {
            this.path = pathname;
            // Only the part after the last '/' is kept as the name; a path with no slash is used
            // whole.
            this.filename = getName(pathname);
            this.attrs = attrs;
            this.sft = sft;
            this.longname = longname;

            // if no longname was supplied, create it from the attributes
            if (longname == null && attrs != null)
                this.longname = buildLongName(attrs);
        }

        /// <summary>
        /// Gets the file attributes, fetching them from the server if not yet known.
        /// </summary>
        /// <returns>The file attributes.</returns>
        public SFTPFileAttributes Attributes
        { get {
            // Attributes are fetched at most once; if the fetch fails with SFTPException, empty
            // attributes are cached and the server is not asked again.
            if (attrs == null)
            {
                try
                {
                    if (sft != null)
                        attrs = sft.GetAttributes(path);
                    else
                        attrs = new SFTPFileAttributes();
                }
                catch (SFTPException)
                {
                    attrs = new SFTPFileAttributes();
                }
                // The longname is rebuilt from the fetched attributes, replacing any value set
                // earlier.
                longname = buildLongName(attrs);
            }
            return attrs;
        } }

        public string Name
        {
            get
            {
                return filename;
            }
        }

        public string LongName
        { get {
            return longname;
        } }

        public void SetLongName(string longname)
        {
            this.longname = longname;
        }

        public string AbsolutePath
        { get {
            return path;
        } }

        /// <summary>
        /// Tests whether the file is a directory.
        /// </summary>
        public bool IsDirectory()
        {
            return Attributes.IsDirectory;
        }

        /// <summary>
        /// Tests whether the file is a regular file.
        /// </summary>
        public bool IsFile()
        {
            return Attributes.IsFile;
        }

        /// <summary>
        /// Tests whether the file is a symbolic link.
        /// </summary>
        public bool IsSymlink()
        {
            return Attributes.IsSymlink;
        }

        /// <summary>
        /// Tests whether the file is hidden.
        /// </summary>
        public bool IsHidden()
        {
            return Name.StartsWith(".");
        }

        /// <summary>
        /// Tests whether the file is executable.
        /// </summary>
        public bool IsExecutable()
        {
            return (Attributes.Permissions & 0x49) != 0;
        }

        /// <summary>
        /// Tests whether the handle of this file is still open.
        /// </summary>
        public bool VerifyKeyBlob()
        {
            // With no subsystem there is no way to check, so the handle is reported as not open.
            if (sft == null)
                return false;
            else
                return sft.IsValidHandle(handle);
        }

        public byte[] Handle
        { get {
            return handle;
        }
        set {
            this.handle = value;
        } }

        internal SFTPSubsystem GetOwner()
        {
            return sft;
        }

        public void Close()
        {
            // Throws NullReferenceException when the file was created without a subsystem.
            sft.CloseFile(this);
        }

        public override String ToString()
        {
            // Calling this can cause a server round trip, because both VerifyKeyBlob and
            // GetAttributes may query the subsystem.
            return Name + " [AP=" + AbsolutePath + ", O=" + VerifyKeyBlob()
                    + ", " + Attributes + ", LN=" + LongName + "]";
        }

        /// <summary>
        /// Method which strips the leading path information from a filename
        /// </summary>
        /// <param name="longPath">Path with filename appended</param>
        /// <returns>The filename with any leading path portion stripped off</returns>
        private string getName(String longPath)
        {
            int ind = longPath.LastIndexOf("/");
            if (ind >= 0)
            {
                return longPath.Substring(ind + 1);
            }
            else
            {
                return longPath;
            }
        }

        /// <summary>
        /// Creates a string similar to: '-rw-r--r--   1 user     group      644471 May 09 13:21 fish.zip'.
        /// </summary>
        /// <param name="attrs">The attributes to build the string from</param>
        /// <returns>The longname string</returns>
        private String buildLongName(SFTPFileAttributes attrs)
        {
            StringBuilder name = new StringBuilder();

            String permissions = attrs.PermissionString;
            // Each field is right-padded or left-padded to a fixed width, and fields longer than
            // the width are not cut; for example, length 644471 becomes "  644471".
            name.Append(SpaceStr(10 - permissions.Length)).Append(permissions);
            name.Append("   1 "); // no link info
            name.Append(attrs.User).Append(SpaceStr(8 - attrs.User.Length)).Append(" ");
            name.Append(attrs.Group).Append(SpaceStr(8 - attrs.Group.Length)).Append(" ");
            String length = Convert.ToString(attrs.Size);
            name.Append(SpaceStr(8 - length.Length)).Append(length).Append(" ");
            String datetime = attrs.ModifiedTimeString;
            name.Append(SpaceStr(12 - datetime.Length)).Append(datetime).Append(" ").Append(filename);

            return name.ToString();
        }

        private string SpaceStr(int count)
        {
            // A negative count from an over-long field gives no padding instead of throwing.
            if (count > 0)
                return new string(' ', count);
            else
                return "";
        }
    }
}
