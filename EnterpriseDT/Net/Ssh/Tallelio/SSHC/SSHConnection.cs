using System;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// An SSH connection: the transport that its channels run over
	/// </summary>
	internal abstract class SSHConnection
	{
		protected SSHConnectionParameter _param;
		protected ISSHConnectionEventReceiver _eventReceiver;

		protected SSHConnection(SSHConnectionParameter param, ISSHConnectionEventReceiver receiver)
		{
			_param = param;
			_eventReceiver = receiver;
		}

		internal SSHConnectionParameter Param
		{
			get { return _param; }
		}

		internal ISSHConnectionEventReceiver EventReceiver
		{
			get { return _eventReceiver; }
		}

		/// <summary>
		/// Sends one packet payload (its first byte the message type)
		/// </summary>
		internal abstract void TransmitPacket(byte[] payload);

		/// <summary>
		/// Id for the next channel opened
		/// </summary>
		internal abstract int NextChannelId();

		internal abstract bool IsClosed { get; }

		/// <summary>
		/// Sends SSH_MSG_DISCONNECT and closes the socket
		/// </summary>
		internal abstract void Close();
	}
}
