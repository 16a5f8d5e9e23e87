namespace EnterpriseDT.Net.Ftp.Ssl
{
	/// <summary>
	/// Handles the events raised while a connection is secured.
	/// </summary>
	public delegate void SSLFTPSecureEventHandler(object sender, SSLFTPSecureEventArgs e);
}
