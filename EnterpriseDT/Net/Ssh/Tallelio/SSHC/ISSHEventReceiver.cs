using System;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
	/// <summary>
	/// Receives the events of an SSH connection that belong to no channel
	/// </summary>
	internal interface ISSHConnectionEventReceiver
	{
		/// <summary> SSH_MSG_DEBUG from the server </summary>
		void OnDebugMessage(bool always_display, byte[] data);
		/// <summary> SSH_MSG_IGNORE from the server </summary>
		void OnIgnoreMessage(byte[] data);
		/// <summary> keyboard-interactive prompts: returns the responses </summary>
		string[] OnAuthenticationPrompt(string[] prompts);
		/// <summary> an error ended the connection </summary>
		void OnError(Exception error, string msg);
		/// <summary> the connection was closed </summary>
		void OnConnectionClosed(int code, string msg);
		/// <summary> a message the connection does not handle </summary>
		void OnUnknownMessage(byte type, byte[] data);
		/// <summary> the server asks to forward a port </summary>
		PortForwardingCheckResult CheckPortForwardingRequest(string host, int port, string originator_host, int originator_port);
		/// <summary> a forwarded port was set up </summary>
		void EstablishPortforwarding(ISSHChannelEventReceiver receiver, SSHChannel channel);
	}

	/// <summary>
	/// Receives the events of one channel
	/// </summary>
	internal interface ISSHChannelEventReceiver
	{
		/// <summary> SSH_MSG_CHANNEL_DATA </summary>
		void OnData(byte[] data, int offset, int length);
		/// <summary> SSH_MSG_CHANNEL_EXTENDED_DATA (stderr) </summary>
		void OnExtendedData(int type, byte[] data);
		/// <summary> the channel was closed, locally or remotely </summary>
		void OnChannelClosed();
		/// <summary> SSH_MSG_CHANNEL_EOF </summary>
		void OnChannelEOF();
		/// <summary> the channel failed to open, or a request on it failed </summary>
		void OnChannelError(Exception error, string msg);
		/// <summary> the channel is open (and its subsystem or command started) </summary>
		void OnChannelReady();
		/// <summary> a channel message the channel does not handle </summary>
		void OnMiscPacket(byte type, byte[] data, int offset, int length);
	}
}
