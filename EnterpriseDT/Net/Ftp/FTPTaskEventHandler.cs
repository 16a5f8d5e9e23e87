namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Handles a change in the state of a task.
	/// </summary>
	public delegate void FTPTaskEventHandler(object sender, FTPTaskEventArgs e);
}
