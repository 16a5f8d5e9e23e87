/*
 * Bundles two untyped lists, a file factory and a file callback as public mutable fields.
 */
using EnterpriseDT.Net.Ftp;
using System.Collections;

namespace FtpClientSupport
{
    internal class FtpListingState
    {
        public ArrayList Files;
        public FTPFileFactory FileFactory;
        public FTPFileCallback FileCallback;
        public ArrayList Entries;
    }
}
