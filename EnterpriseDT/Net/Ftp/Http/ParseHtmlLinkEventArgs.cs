namespace EnterpriseDT.Net.Ftp.Http
{
    /// <summary>
    /// Arguments dispatched with events raised while parsing HTML links.
    /// </summary>
    public class ParseHtmlLinkEventArgs : FTPEventArgs
    {
        private FTPFile _ftpFile; // can be null for links
        private string _href;
        private string _text;

        /// <summary>
        /// Initialise this instance with the FTPFile (may be null),
        /// href URL value, and link text (may be null).
        /// </summary>
        /// <param name="ftpFile"></param>
        /// <param name="href"></param>
        /// <param name="text"></param>
        public ParseHtmlLinkEventArgs(FTPFile ftpFile, string href, string text)
        {
            // Values are stored exactly as passed, with no null checks. Since there are no
            // setters, every handler of the event sees the same file, href and text.
            _ftpFile = ftpFile;
            _href = href;
            _text = text;
        }

        /// <summary>
        /// Return the FTP file, which may be null.
        /// </summary>
        public FTPFile FTPFile => _ftpFile;

        /// <summary>
        /// Return the href URL value of the FTP list or HTML anchor link.
        /// </summary>
        public string Href => _href;

        /// <summary>
        /// Return the text associated with the link, or null if no text was provided.
        /// </summary>
        public string Text => _text;
    }

}
