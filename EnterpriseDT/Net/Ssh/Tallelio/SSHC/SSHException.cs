using System;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// SSHException used by SSH
	/// </summary>
	[Serializable]
	class SSHException : Exception {
		public SSHException(string msg, byte[] data) : base(msg) { _data=data; }
		public SSHException(string msg) : base(msg) {  }
		byte[] _data;
	}
	/// <summary>
	/// SSHAuthenticationException : thrown when there are authentication problem
	/// </summary>
	[Serializable]
	class SSHAuthenticationException : SSHException {
		/// <summary>
		/// Deriving from SSHException means a catch for SSHException also catches authentication
		/// failures.
		/// </summary>
		public SSHAuthenticationException(string msg) : base(msg) { }
	}


}
