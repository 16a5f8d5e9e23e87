namespace EnterpriseDT.Mentalis.Security.Ssl
{
	/// <summary>
	/// Protocol options of a connection's settings, which only stores them.
	/// </summary>
	internal class ProtocolOptions
	{
	}
}
