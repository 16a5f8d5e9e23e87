using System;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using Sftp;

namespace SftpFiles
{
    /// <summary>
    /// Encapsulates a remote SFTP file, its attributes and its handle.
    /// Handles are represented by byte arrays.
    /// </summary>
    internal class SftpFile
    {
        private static Logger logger = Logger.GetLogger("SFTPFile");

        private string filename;
        private string longname;
        private byte[] handle;
        private SftpSubsystem sft;
        private FileAttributeSet attrs;
        private String path;

        public SftpFile(String pathname, FileAttributeSet attrs, SftpSubsystem sft)
            : this(pathname, null, attrs, sft)
        {

        }
        public SftpFile(String pathname, String longname, FileAttributeSet attrs, SftpSubsystem sft)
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
        public FileAttributeSet GetAttributes()
        {
            // Attributes are fetched at most once; if the fetch fails with SFTPException, empty
            // attributes are cached and the server is not asked again.
            if (attrs == null)
            {
                try
                {
                    if (sft != null)
                        attrs = sft.GetPathAttributes(path);
                    else
                        attrs = new FileAttributeSet();
                }
                catch (SFTPException)
                {
                    attrs = new FileAttributeSet();
                }
                // The longname is rebuilt from the fetched attributes, replacing any value set
                // earlier.
                longname = buildLongName(attrs);
            }
            return attrs;
        }

        public string Name
        {
            get
            {
                return filename;
            }
        }

        public string GetLongName()
        {
            return longname;
        }

        public void SetLongName(string longname)
        {
            this.longname = longname;
        }

        public string GetPath()
        {
            return path;
        }

        /// <summary>
        /// Tests whether the file is a directory.
        /// </summary>
        public bool IsDirectory()
        {
            return GetAttributes().SDXkciqm1O();
        }

        /// <summary>
        /// Tests whether the file is a regular file.
        /// </summary>
        public bool IsFile()
        {
            return GetAttributes().eodkl8cvDt();
        }

        /// <summary>
        /// Tests whether the file is a symbolic link.
        /// </summary>
        public bool IsSymlink()
        {
            return GetAttributes().piNkR83jmF();
        }

        /// <summary>
        /// Tests whether the file is hidden.
        /// </summary>
        public bool IsHidden()
        {
            return GetAttributes().vMdkOsDe0i();
        }

        /// <summary>
        /// Tests whether the file is executable.
        /// </summary>
        public bool IsExecutable()
        {
            return GetAttributes().QZvkjJvHdf();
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
                return sft.IsOpenHandle(handle);
        }

        public byte[] GetKeyBlob()
        {
            return handle;
        }

        public void SetKeyBlob(byte[] handle)
        {
            this.handle = handle;
        }

        internal SftpSubsystem GetOwner()
        {
            return sft;
        }

        public void Close()
        {
            // Throws NullReferenceException when the file was created without a subsystem.
            sft.CSmim7hcyx(this);
        }

        public override String ToString()
        {
            // Calling this can cause a server round trip, because both VerifyKeyBlob and
            // GetAttributes may query the subsystem.
            return Name + " [AP=" + GetPath() + ", O=" + VerifyKeyBlob()
                    + ", " + GetAttributes() + ", LN=" + GetLongName() + "]";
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
        private String buildLongName(FileAttributeSet attrs)
        {
            StringBuilder name = new StringBuilder();

            String permissions = attrs.sx8kM41hiH();
            // Each field is right-padded or left-padded to a fixed width, and fields longer than
            // the width are not cut; for example, length 644471 becomes "  644471".
            name.Append(SpaceStr(10 - permissions.Length)).Append(permissions);
            name.Append("   1 "); // no link info
            name.Append(attrs.kfIkWeJODo()).Append(SpaceStr(8 - attrs.kfIkWeJODo().Length)).Append(" ");
            name.Append(attrs.F4dkBfBuPh()).Append(SpaceStr(8 - attrs.F4dkBfBuPh().Length)).Append(" ");
            String length = Convert.ToString(attrs.L22k0sq7N6());
            name.Append(SpaceStr(8 - length.Length)).Append(length).Append(" ");
            String datetime = attrs.niHksjSEAV();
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
