using System.IO;

namespace EnterpriseDT.Net.Ftp.Http
{
    /// <summary>
    /// A single document (or 'file' in http-speak) to be uploaded to the server
    /// via HTTP POST.
    /// </summary>
    public struct UploadSpec
    {
        /// <summary>
        /// Contents must be non-null before the spec is sent, because the uploader reads its
        /// Length; a default struct leaves it null.
        /// </summary>
        private byte[] _contents;
        private string _fileName;
        private string _fieldName;

        /// <summary>
        /// The contents of the file as bytes.
        /// </summary>
        public byte[] Contents
        {
            get => _contents;
            set => _contents = value;
        }

        /// <summary>
        /// The destination 'filename' as it will be stored, e.g. foo.txt
        /// </summary>
        public string FileName
        {
            get => _fileName;
            set => _fileName = value;
        }

        /// <summary>
        /// The http field name of the file, e.g. in HTML &lt;input type="file"
        /// name="fieldname">.
        /// </summary>
        public string FieldName
        {
            get => _fieldName;
            set => _fieldName = value;
        }

        /// <summary>
        /// Construct an upload spec with the given binary file contents,
        /// remote 'filename', and http fieldname.
        /// </summary>
        public UploadSpec(byte[] contents, string fileName, string fieldName)
        {
            _contents = contents;
            _fileName = fileName;
            _fieldName = fieldName;
        }

        /// <summary>
        /// Construct an upload spec with the given local physical pathname,
        /// and http fieldname. The local filename will be used as the upload
        /// filename.
        /// </summary>
        public UploadSpec(string pathname, string fieldName)
        {
            // FileMode.Open throws if the file does not exist. The whole file is loaded into one
            // array, so it must fit in memory.
            using (FileStream fs = new FileStream(pathname, FileMode.Open, FileAccess.Read))
            {
                byte[] buf = new byte[fs.Length];
                fs.Read(buf, 0, buf.Length);
                _contents = buf;
            }
            // Only the last path segment is sent as the filename, e.g. "/data/foo.txt" gives
            // "foo.txt".
            _fileName = Path.GetFileName(pathname);
            _fieldName = fieldName;
        }
    }
}
