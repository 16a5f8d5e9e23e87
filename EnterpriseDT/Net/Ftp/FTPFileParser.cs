namespace EnterpriseDT.Net.Ftp
{
  using System;
  using System.Globalization;

  /// <summary>
  /// Objects of this type encapsulate a parser for FTP file information.
  /// </summary>
  public abstract class FTPFileParser
  {
    /// <summary>
    /// The culture to use when parsing the culture-sensitive date time
    /// information in the FTP listings.
    /// </summary>
    public CultureInfo ParsingCulture
    {
      get { return parsingCulture; }
      set { parsingCulture = value; }
    }


    /// <summary>
    /// Parses an FTP file listing line and returns FTPFile object representing it.
    /// </summary>
    /// <param name="raw">An FTP file listing.</param>
    /// <returns>Parsed FTP file object.</returns>
    public abstract FTPFile Parse(string raw);


    /// <summary>
    /// Validates the file listing format to determine if the current parser is
    /// capable of parsing it.
    /// </summary>
    /// <param name="listing">Array of FTP listing strings.</param>
    /// <returns>True if the file listing matches the current parser, otherwise
    /// false.</returns>
    public virtual bool IsValidFormat(string[] listing)
    {
      // This returns false unless overridden, so a subclass that does not override it never
      // reports a matching format.
      return false;
    }


    /// <summary>
    /// Determines if a file listing spans multiple lines.
    /// </summary>
    /// <returns>True if the listing spans multiple lines, otherwise false.</returns>
    public virtual bool IsMultiLine()
    {
      // By default, each file's listing is taken to fit on a single line.
      return false;
    }


    /// <summary>
    /// Determines if the parser's times include seconds.
    /// </summary>
    public abstract bool TimeIncludesSeconds { get; }


    /// <summary>
    /// The invariant culture is the default, so parsing dates does not depend on the machine's
    /// regional settings.
    /// </summary>
    private CultureInfo parsingCulture = CultureInfo.InvariantCulture;
  }
}
