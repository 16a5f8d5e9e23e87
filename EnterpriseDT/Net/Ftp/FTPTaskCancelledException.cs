/*
 * Serializable FTPException subtype that carries only a message.
 */
using System;
using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Net.Ftp
{
	[Serializable]
	public class FTPTaskCancelledException : FTPException
	{
		public FTPTaskCancelledException(string message) : base(message)
		{
		}
	}
}
