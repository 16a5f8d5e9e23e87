using System;
using System.Text;
using System.Threading;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2
{
	/// <summary>
	/// A session channel of an SSH2 connection: opens with a request (subsystem or exec),
	/// sends within the server's window, and passes what arrives to its receiver
	/// </summary>
	internal class SSH2Channel : SSHChannel
	{
		private static Logger log = Logger.GetLogger("SSH2Channel");

		protected SSHConnection _connection;
		protected ChannelType _type;
		protected ISSHChannelEventReceiver _receiver;
		protected bool closeReceived = false;

		private ManualResetEvent _readyEvent = new ManualResetEvent(false);
		private string _openError;
		private bool _requestPending;
		private string _request, _argument;
		/// <summary>Bytes the server may still send before we adjust its window</summary>
		private int _localWindow;
		private readonly object _transmitLock = new object();

		internal SSH2Channel(SSHConnection con, ChannelType type, int local_id)
			: base(local_id, con.Param)
		{
			_connection = con;
			_type = type;
			window.Timeout = con.Param.Timeout;
		}

		internal int LocalChannelID
		{
			get { return ChannelId; }
		}

		internal ChannelType Type
		{
			get { return _type; }
		}

		internal ISSHChannelEventReceiver Receiver
		{
			get { return _receiver; }
		}

		internal override bool IsClosed
		{
			get { return closeReceived; }
		}

		/// <summary>
		/// Sends SSH_MSG_CHANNEL_OPEN and the request, and waits until both are agreed
		/// </summary>
		internal void Open(ISSHChannelEventReceiver receiver, string request, string argument)
		{
			_receiver = receiver;
			_request = request;
			_argument = argument;
			// Starts at the window advertised in CHANNEL_OPEN. AdjustLocalWindow tracks it from
			// then on.
			_localWindow = options.WindowSize;
			SSH2DataWriter w = new SSH2DataWriter();
			w.WritePacketType(PacketType.SSH_MSG_CHANNEL_OPEN);
			w.Write("session");
			w.Write(ChannelId);
			w.Write(options.WindowSize);
			w.Write(options.MaxPacketSize);
			SendPacket(w.ToByteArray());
			log.Debug("Channel {0}: sent SSH_MSG_CHANNEL_OPEN", ChannelId);
			// The event is set by CHANNEL_SUCCESS, CHANNEL_FAILURE, open failure, close or
			// connection loss. Each failure path sets _openError first.
			if (!_readyEvent.WaitOne(options.Timeout))
				throw new SSHException("Timed out opening channel");
			if (_openError != null)
				throw new SSHException(_openError);
		}

		internal override void SendPacket(byte[] msg)
		{
			_connection.TransmitPacket(msg);
		}

		internal override void Write(byte[] msg)
		{
			Transmit(msg, 0, msg.Length);
		}

		internal override void Write(byte[] msg, int offset, int length)
		{
			Transmit(msg, offset, length);
		}

		internal void Transmit(byte[] data)
		{
			Transmit(data, 0, data.Length);
		}

		/// <summary>
		/// Sends data as channel data packets, each no bigger than the server's packet limit
		/// or its window, waiting for the window to open as needed
		/// </summary>
		internal void Transmit(byte[] data, int offset, int length)
		{
			// Keeps chunks from concurrent writers from interleaving and keeps window accounting
			// consistent.
			lock (_transmitLock)
			{
				while (length > 0)
				{
					if (closeReceived)
						throw new SSHException("Channel " + ChannelId + " is closed");
					// Waits for at least one byte of window. For example, with 100000 bytes to
					// send, a 32768-byte packet limit and a 20000-byte window, the chunk is 20000.
					window.WaitForWindowSpace(1);
					int chunk = (int)Math.Min((uint)length, Math.Min(MaxPacketSize, window.WindowSpace));
					window.ConsumeWindowSpace(chunk);
					SendData(data, offset, chunk);
					offset += chunk;
					length -= chunk;
				}
			}
		}

		internal override void CloseWithReason(string description)
		{
			log.Debug("Channel {0} closed: {1}", ChannelId, description);
			MarkClosed(new SSHException(description));
		}

		private void MarkClosed(Exception error)
		{
			// OnChannelClosed fires only for the first close, however many paths reach here.
			bool wasClosed = closeReceived;
			closeReceived = true;
			window.StopWindow(error);
			_readyEvent.Set();
			if (_connection is SSH2Connection)
				((SSH2Connection)_connection).RemoveChannel(this);
			if (!wasClosed && _receiver != null)
				_receiver.OnChannelClosed();
		}

		internal void OnConnectionLost(Exception error)
		{
			// If Open is still waiting, it throws this error instead of timing out.
			if (_openError == null && !_readyEvent.WaitOne(0))
				_openError = error.Message;
			// Marked as sent so no CLOSE or window adjust goes over a dead connection.
			closeSent = true;
			MarkClosed(error);
		}

		/// <summary>
		/// Handles one channel message (reader is past the recipient channel id)
		/// </summary>
		internal void ProcessPacket(byte type, SSH2DataReader r)
		{
			switch ((PacketType)type)
			{
				case PacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
				{
					RemoteId = r.ReadInt32();
					window.WindowSpace = r.ReadUInt32();
					MaxPacketSize = r.ReadUInt32();
					IsOpenConfirmed = true;
					log.Debug("Channel {0}: open confirmed (remote id {1}, window {2}, max packet {3})",
						ChannelId, RemoteId, window.WindowSpace, MaxPacketSize);
					SSH2DataWriter w = new SSH2DataWriter();
					w.WritePacketType(PacketType.SSH_MSG_CHANNEL_REQUEST);
					w.Write(RemoteId);
					w.Write(_request);
					// want_reply is true, so SUCCESS or FAILURE comes back and ends Open's wait.
					w.Write(true);
					if (_argument != null)
						w.Write(_argument);
					_requestPending = true;
					SendPacket(w.ToByteArray());
					log.Debug("Channel {0}: sent SSH_MSG_CHANNEL_REQUEST ({1})", ChannelId, _request);
					break;
				}
				case PacketType.SSH_MSG_CHANNEL_OPEN_FAILURE:
				{
					int reason = r.ReadInt32();
					string msg = Encoding.UTF8.GetString(r.ReadString());
					_openError = "Failed to open channel: " + msg + " (reason=" + reason + ")";
					// After an open failure no CLOSE is owed to the server.
					closeSent = true;
					if (_receiver != null)
						_receiver.OnChannelError(new SSHException(_openError), _openError);
					MarkClosed(new SSHException(_openError));
					break;
				}
				case PacketType.SSH_MSG_CHANNEL_SUCCESS:
					// Only the first SUCCESS after our request counts. Later ones are ignored.
					if (_requestPending)
					{
						_requestPending = false;
						if (_receiver != null)
							_receiver.OnChannelReady();
						_readyEvent.Set();
					}
					break;
				case PacketType.SSH_MSG_CHANNEL_FAILURE:
					if (_requestPending)
					{
						_requestPending = false;
						_openError = "The server refused the channel request '" + _request + "'";
						if (_receiver != null)
							_receiver.OnChannelError(new SSHException(_openError), _openError);
						// The channel is not marked closed here. Open throws with _openError.
						_readyEvent.Set();
					}
					break;
				case PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
					window.IncreaseWindowSpace(r.ReadInt32());
					break;
				case PacketType.SSH_MSG_CHANNEL_DATA:
				{
					byte[] data = r.ReadString();
					AdjustLocalWindow(data.Length);
					if (_receiver != null)
						_receiver.OnData(data, 0, data.Length);
					break;
				}
				case PacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
				{
					int dataType = r.ReadInt32();
					byte[] data = r.ReadString();
					AdjustLocalWindow(data.Length);
					if (_receiver != null)
						_receiver.OnExtendedData(dataType, data);
					break;
				}
				case PacketType.SSH_MSG_CHANNEL_EOF:
					log.Debug("Channel {0}: EOF received", ChannelId);
					// The receiver may close the channel, which waits for the server's close:
					// that must not hold up the thread that reads it.
					if (_receiver != null)
						ThreadPool.QueueUserWorkItem(delegate { _receiver.OnChannelEOF(); });
					break;
				case PacketType.SSH_MSG_CHANNEL_CLOSE:
					log.Debug("Channel {0}: close received", ChannelId);
					// A CLOSE is sent back only if we have not already sent one.
					if (!closeSent)
					{
						closeSent = true;
						SendClose();
					}
					MarkClosed(null);
					break;
				case PacketType.SSH_MSG_CHANNEL_REQUEST:
				{
					string request = Encoding.ASCII.GetString(r.ReadString());
					bool wantReply = r.ReadBool();
					log.Debug("Channel {0}: request '{1}' received", ChannelId, request);
					if (_receiver != null)
						_receiver.OnMiscPacket(type, Encoding.ASCII.GetBytes(request), 0, request.Length);
					// Every request from the server that wants a reply is refused.
					if (wantReply)
					{
						SSH2DataWriter w = new SSH2DataWriter();
						w.WritePacketType(PacketType.SSH_MSG_CHANNEL_FAILURE);
						w.Write(RemoteId);
						SendPacket(w.ToByteArray());
					}
					break;
				}
			}
		}

		/// <summary>
		/// Gives the server more window once half of it is used
		/// </summary>
		private void AdjustLocalWindow(int received)
		{
			// For example, with a 65536-byte window, once more than 32768 bytes are received
			// unadjusted (say 30000 left), 35536 is added to bring it back to 65536.
			_localWindow -= received;
			if (_localWindow < options.WindowSize / 2 && !closeSent)
			{
				int increase = options.WindowSize - _localWindow;
				_localWindow += increase;
				SendWindowAdjust(increase);
			}
		}
	}
}
