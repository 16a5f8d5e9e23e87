using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using Logger = EnterpriseDT.Util.Debug.Logger;
using System.IO;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Implements ISSHChannelEventReceiver for ExecCommand processing
	/// </summary>
	internal class ExecChannelReceiver : ISSHChannelEventReceiver
	{
		private static Logger log = Logger.GetLogger("ExecChannelReceiver");

		Encoding encoding;
		/// <summary>
		/// stdout, stderr and channel error text all go into this one buffer, in arrival order.
		/// </summary>
		MemoryStream buffer=new MemoryStream();
		bool _channelReady = false;
		bool closed=false;
		bool eof = false;
		bool success = true;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="encoding">encoding of the command output</param>
		public ExecChannelReceiver(Encoding encoding)
		{
			this.encoding = encoding;
		}

        /// <summary>
        /// Default constructor
        /// </summary>
        public ExecChannelReceiver()
		{
			this.encoding = Encoding.UTF8;
		}

        /// <summary>
        /// Description of the protocol
        /// </summary>
		public string ProtocolDescription { get { return "SSH"; } }

        /// <summary>
        /// Data received on the channel
        /// </summary>
        /// <param name="data">data buffer</param>
        /// <param name="offset">offset into the buffer</param>
        /// <param name="length">number of bytes</param>
		public void OnData(byte[] data, int offset, int length)
		{
			// Not locked, unlike the close handlers, so a write after a close throws from the
			// closed MemoryStream.
			buffer.Write(data, offset, length);
		}

		internal bool ChannelReady 
		{
			// Pollers call this while waiting: true once ready, false while pending, and an
			// exception if the channel closed first so a wait cannot spin forever.
			get {
				lock(this) { 
					if (_channelReady)
						return true;
					if (closed)
						throw new SFTPException("Channel closed unexpectedly");
					return false;
				}
			}
		}
		
		/// <summary>
		/// Whether the command has completed execution
		/// </summary>
		internal bool CommandComplete { 
			get {
				// EOF alone completes the command, so output arriving after EOF and before close
				// can be missing from CommandResult.
				lock(this) { return eof || closed; } 
			}
		}

		/// <summary>
		/// Whether the command succeeded. If there was any data on
		/// the extended data stream the command is considered to have failed.
		/// </summary>
		internal bool CommandSuccess { 
			get { lock(this) { return success; } }
		}

		/// <summary>
		/// Result of the command
		/// </summary>
		internal string CommandResult { 
			get {
				// MemoryStream.ToArray still works after Close, so the output can be read after
				// the channel has closed.
				byte[] res = buffer.ToArray();
				return this.encoding.GetString(res);
			}
		}

		///<summary> notify debug message from the server </summary>
		public void OnDebugMessage(bool always_display, byte[] data)
		{
			log.Debug("SSH_MSG_DEBUG message received [" + System.Text.Encoding.ASCII.GetString(data)+"]");
		}

		/// <summary> notify 'ignore message' from the server </summary>
		public void OnIgnoreMessage(byte[] data)
		{
			log.Debug("SSH_MSG_IGNORE message received");
		}

		///<summary> notify the error </summary>
		public void OnError(Exception error,String msg) 
		{
			log.Error(msg, error);
		}

		/// <summary>
		/// notify that the channel was closed
		/// notified even if the channel was closed remotely
		/// </summary>
		public void OnChannelClosed() 
		{
			lock(this) {
				closed=true;
				// Closed here, so OnData and OnExtendedData throw if called after this point.
				buffer.Close();
			}

			log.Debug("Channel closed");
		}

		/// <summary>
		/// notify end of data on the channel
		/// </summary>
		public void OnChannelEOF() 
		{
			// Set outside the lock, unlike closed, although CommandComplete reads it inside.
			eof = true;
			log.Debug("Channel EOF");
		}

		/// <summary>
		/// The channel has received extended data (usually called when an error occurs)
		/// </summary>
		/// <param name="type">type of extended data</param>
		/// <param name="data">data</param>
		public void OnExtendedData(int type, byte[] data)
		{
			log.Debug("Extended data received");
			// Error output is mixed into the same buffer as stdout, so CommandResult holds both.
			buffer.Write(data,0,data.Length);
			// Any stderr output, even a warning, marks the command as failed.
			success = false;
		}

		/// <summary> This method notifies that the connection was closed (called in SSHConnection.Close method) </summary>
		public void OnConnectionClosed(int code,String msg) 
		{
			lock(this) {
				closed=true;
				buffer.Close();
			}
			log.Debug("Connection closed: " + msg + " (code=" + code + ")");
		}
		/// <summary> notify unknown SSH message from the server </summary>
		public void OnUnknownMessage(byte type, byte[] data)
		{
			log.Debug("Unknown Message " + type);
		}

        /// <summary>
        /// Notify that the channel is ready for communication
        /// 
        /// ExecChannel needs this!!!!
        /// </summary>
		public void OnChannelReady() 
		{
			// ChannelReady polls this flag, so the channel is not usable until it is set.
			lock(this) { _channelReady = true; }
		}

		/// <summary>
		/// Channel error
		/// </summary>
		public void OnChannelError(Exception error,String msg) 
		{
			log.Error("Received channel error: " + msg);

			// copy exception message into buffer. In the future we need a proper
			// exception handling model to handle errors with command execution
			// (e.g. a failure to exec is reported here)
			byte[] b = encoding.GetBytes(msg);
			buffer.Write(b, 0, b.Length);

			// prevent further calls to ExecCommand from succeeding
			success = false;
		}

		public void OnMiscPacket(byte type, byte[] data, int offset, int length){}

		/// <summary> 
		/// the connection is port-forwarding request. reply by return
		/// </summary>
		public EnterpriseDT.Net.Ssh.Tallelio.SSHC.PortForwardingCheckResult CheckPortForwardingRequest(String host,int port,String originator_host,int originator_port)
		{
			EnterpriseDT.Net.Ssh.Tallelio.SSHC.PortForwardingCheckResult pfcr = new EnterpriseDT.Net.Ssh.Tallelio.SSHC.PortForwardingCheckResult();
			// Port forwarding is always refused on exec channels.
			pfcr.allowed = false;
			pfcr.channel = null;
			pfcr.reason_code = 0;
			pfcr.reason_message = null;
			return pfcr;
		}

		/// <summary> the server want to connect the specified host and port </summary>
		public void EstablishPortforwarding(EnterpriseDT.Net.Ssh.Tallelio.SSHC.ISSHChannelEventReceiver rec,EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHChannel channel)
		{
		}
	}
}
