namespace EnterpriseDT.Net.Ftp.Http
{
	/// <summary>
	/// Delegate for the event raised for each link found while parsing an HTML directory listing.
	/// </summary>
	/// <param name="sender">The HttpClient parsing the listing.</param>
	/// <param name="e">The link and the file made from it.</param>
	public delegate void ParseHtmlLinkHandler(object sender, ParseHtmlLinkEventArgs e);
}
