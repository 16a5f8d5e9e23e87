using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace Ssh.Exceptions
{
	/// <summary>
	/// SshProtocolException used by Ssh when the server's version line is refused or unusable
	/// </summary>
	class SshProtocolException : SSHException {
		string _response;
		/// <summary>
		/// response holds the raw server text, such as the BLOCK line or the 255 chars read without
		/// a line terminator.
		/// </summary>
		public SshProtocolException(string msg, string response) : base(msg) { _response=response; }
		public string GetServerText() { return _response;}
	}
}
