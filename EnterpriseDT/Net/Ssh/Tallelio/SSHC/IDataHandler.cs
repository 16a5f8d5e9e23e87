using System;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// Takes the bytes a transport receives, and its close and error
	/// </summary>
	internal interface IDataHandler
	{
		void Update(byte[] buffer, int offset, int length);
		void OnClosed();
		void OnError(Exception error, string description);
	}

	/// <summary>
	/// Outcome a ReceiverBase signals
	/// </summary>
	internal enum ReceiverState
	{
		Waiting,
		Ready,
		Closed,
		Error
	}
}
