using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2
{
	/// <summary>
	/// SSH2 transport over a connected socket: version exchange, binary packets with sequence
	/// numbers, encryption and MAC, key exchange, user authentication and channel dispatch.
	/// Packets are read on the socket's receive thread; replies the connecting thread waits for
	/// are queued for it.
	/// </summary>
	internal class SSH2Connection : SSHConnection
	{
		private static Logger log = Logger.GetLogger("SSH2Connection");

		private const int AUTH_SUCCESS = 0;

		private PlainSocketStream _stream;
		private SSH2ConnectionInfo _cInfo = new SSH2ConnectionInfo();
		private KeyExchanger _kex;
		private byte[] _sessionID;
		private SSH2PacketBuilder _packetBuilder;

		private readonly object _sendLock = new object();
		private uint _tSequence = 0;
		private Cipher _tCipher;
		private MAC _tMAC;
		private SSHCompression _tCompression;

		private ManualResetEvent _kexDone = new ManualResetEvent(false);
		private ManualResetEvent _transmitAllowed = new ManualResetEvent(true);
		private BlockingCollection<SSH2Packet> _replies = new BlockingCollection<SSH2Packet>();
		private Exception _error;
		private bool _closed;
		private bool _authenticated;

		private Dictionary<int, SSH2Channel> _channels = new Dictionary<int, SSH2Channel>();
		private int _nextChannelId = 0;

		private SSH2Connection(SSHConnectionParameter param, ISSHConnectionEventReceiver receiver)
			: base(param, receiver)
		{
		}

		internal SSH2ConnectionInfo ConnectionInfo
		{
			get { return _cInfo; }
		}

		internal byte[] SessionID
		{
			get { return _sessionID; }
		}

		internal override bool IsClosed
		{
			get { return _closed; }
		}

		/// <summary>
		/// Runs the version exchange, key exchange and user authentication over socket, which
		/// is connected already. Throws SSHAuthenticationException when the server refuses the
		/// credentials, and SSHException for other failures; the socket is closed then.
		/// </summary>
		internal static SSH2Connection Connect(SSHConnectionParameter param, ISSHConnectionEventReceiver receiver, Socket socket)
		{
			SSH2Connection con = new SSH2Connection(param, receiver);
			try
			{
				con.Start(socket);
				con.Authenticate();
			}
			catch (Exception)
			{
				// Any failure in version exchange, key exchange or authentication closes the
				// socket before the exception is rethrown.
				con.CloseSocket();
				throw;
			}
			return con;
		}

		private void Start(Socket socket)
		{
			ProtocolNegotiationHandler negotiation = new ProtocolNegotiationHandler(_param);
			_stream = new PlainSocketStream(socket, negotiation, _param.Timeout, null);
			// Receiving starts before our version line goes out, so the server's line is caught
			// whichever order the two arrive in.
			_stream.StartReceive();
			byte[] version = Encoding.ASCII.GetBytes(_param.ClientVersion + "\r\n");
			_stream.Write(version, 0, version.Length);
			if (!negotiation.WaitReady(_param.Timeout))
				throw new SSHException("Timed out waiting for the server's version");
			if (negotiation.GetState() == ReceiverState.Error)
			{
				Exception e = negotiation.GetError();
				throw e != null ? e : new SSHException(negotiation.GetErrorMessage());
			}
			if (negotiation.GetState() == ReceiverState.Closed)
				throw new SSHException("Connection closed by the server during version exchange");
			string serverVersion = negotiation.GetServerVersion();
			// "SSH-1.99-" servers also speak SSH2.
			if (!serverVersion.StartsWith("SSH-2.0-") && !serverVersion.StartsWith("SSH-1.99-"))
				throw new SSHException("Server does not support SSH2: " + serverVersion);
			_cInfo._serverVersionString = serverVersion;
			_cInfo._clientVersionString = _param.ClientVersion;

			// Bytes after the version line are fed to the packet builder before any that arrive
			// later, so the builder holds new bytes until it has them.
			_packetBuilder = new SSH2PacketBuilder(this);
			_stream.SetHandler(_packetBuilder);
			_kex = new KeyExchanger(this, _param, _cInfo);
			// Our KEXINIT goes out before any received packet is processed.
			_kex.StartExchange();
			_packetBuilder.Start(negotiation.GetSurplusBytes());
			// _kexDone is set by OnKeyExchangeComplete or by Fail. _error tells the two apart.
			WaitForKeyExchange();
			log.Debug("Key exchange complete: kex={0}, hostkey={1}, cipher={2}, mac={3}",
				_cInfo.MethodForKeyExchange, _cInfo.AlgorithmForHostKeyVerification,
				_cInfo.AlgorithmForTransmission, _cInfo.MACForTransmission);
		}

		private void WaitForKeyExchange()
		{
			if (!_kexDone.WaitOne(_param.Timeout))
				throw new SSHException("Timed out during key exchange");
			if (_error != null)
				throw _error is SSHException ? new SSHException(_error.Message) : new SSHException("Key exchange failed: " + _error.Message);
		}

		// ---------------------------------------------------------------- authentication

		private void Authenticate()
		{
			SSH2DataWriter w = new SSH2DataWriter();
			w.WritePacketType(PacketType.SSH_MSG_SERVICE_REQUEST);
			w.Write("ssh-userauth");
			TransmitPacket(w.ToByteArray());
			// Only packets that ProcessPacket does not handle itself reach this queue.
			SSH2Packet p = ReceiveReply();
			if (p.Type != (byte)PacketType.SSH_MSG_SERVICE_ACCEPT)
				throw new SSHException("Unexpected reply to service request: " + p.Type);

			switch (_param.AuthenticationType)
			{
				case AuthenticationType.PublicKey:
					AuthenticatePublicKey();
					break;
				case AuthenticationType.KeyboardInteractive:
					AuthenticateKeyboardInteractive();
					break;
				default:
					AuthenticatePassword();
					break;
			}
			_authenticated = true;
			log.Debug("User authentication succeeded");
		}

		private SSH2DataWriter StartAuthRequest(string method)
		{
			SSH2DataWriter w = new SSH2DataWriter();
			w.WritePacketType(PacketType.SSH_MSG_USERAUTH_REQUEST);
			w.Write(_param.UserName);
			w.Write("ssh-connection");
			w.Write(method);
			return w;
		}

		private void AuthenticatePassword()
		{
			log.Debug("Authenticating user '{0}' by password", _param.UserName);
			SSH2DataWriter w = StartAuthRequest("password");
			// FALSE means a plain login, not a password change.
			w.Write(false);
			w.Write(_param.Password == null ? "" : _param.Password);
			TransmitPacket(w.ToByteArray());
			CheckAuthResult(ReceiveReply());
		}

		private void AuthenticateKeyboardInteractive()
		{
			log.Debug("Authenticating user '{0}' by keyboard-interactive", _param.UserName);
			SSH2DataWriter w = StartAuthRequest("keyboard-interactive");
			w.Write(""); // language
			w.Write(""); // submethods
			TransmitPacket(w.ToByteArray());
			while (true)
			{
				SSH2Packet p = ReceiveReply();
				if (p.Type != (byte)PacketType.SSH_MSG_USERAUTH_INFO_REQUEST)
				{
					CheckAuthResult(p);
					return;
				}
				SSH2DataReader r = new SSH2DataReader(p.Data);
				r.ReadByte();
				r.ReadString(); // name
				r.ReadString(); // instruction
				r.ReadString(); // language
				int count = r.ReadInt32();
				string[] prompts = new string[count];
				for (int i = 0; i < count; i++)
				{
					prompts[i] = Encoding.UTF8.GetString(r.ReadString());
					r.ReadBool(); // echo
				}
				string[] responses = _eventReceiver != null ? _eventReceiver.OnAuthenticationPrompt(prompts) : new string[0];
				// Prompts with no configured answer are answered with the password.
				SSH2DataWriter rw = new SSH2DataWriter();
				rw.WritePacketType(PacketType.SSH_MSG_USERAUTH_INFO_RESPONSE);
				rw.Write(count);
				for (int i = 0; i < count; i++)
				{
					// A prompt with no answer from the receiver, or with no receiver at all, gets
					// the password, and an empty string when there is none.
					string response = (responses != null && i < responses.Length && responses[i] != null) ? responses[i] : _param.Password;
					rw.Write(response == null ? "" : response);
				}
				TransmitPacket(rw.ToByteArray());
			}
		}

		private void AuthenticatePublicKey()
		{
			KeyPair key = _param.IdentityKey;
			if (key == null)
				throw new SSHAuthenticationException("No private key given for publickey authentication");
			// This changes the key object itself. Later uses of it sign with the chosen RSA
			// algorithm.
			if (key.KeyFormat == PublicKeyAlgorithm.RSA)
				key.KeyAlgorithm = ChooseRSASignatureAlgorithm();
			string algName = SSH2Util.PublicKeyAlgorithmName(key.KeyAlgorithm);
			byte[] blob = key.PublicKey.GetBlob();
			log.Debug("Authenticating user '{0}' by publickey ({1})", _param.UserName, algName);

			// The signed data is the session id as a string followed by the request itself (RFC
			// 4252 section 7).
			SSH2DataWriter signed = new SSH2DataWriter();
			signed.WriteAsString(_sessionID);
			signed.WritePacketType(PacketType.SSH_MSG_USERAUTH_REQUEST);
			signed.Write(_param.UserName);
			signed.Write("ssh-connection");
			signed.Write("publickey");
			signed.Write(true);
			signed.Write(algName);
			signed.WriteAsString(blob);
			byte[] data = signed.ToByteArray();
			// DSA keys sign SHA-1 of the data. Other key types sign the data itself.
			if (key is DSAKeyPair)
				data = SSH2Util.CalcHash(new Org.BouncyCastle.Crypto.Digests.Sha1Digest(), data);
			byte[] signature = ((EnterpriseDT.Net.Ssh.Tallelio.PKI.ISigner)key).Sign(data);

			SSH2DataWriter sigBlob = new SSH2DataWriter();
			sigBlob.Write(algName);
			sigBlob.WriteAsString(signature);

			SSH2DataWriter w = StartAuthRequest("publickey");
			// TRUE means the signature is included, so the server gives a final answer with no
			// PK_OK round.
			w.Write(true);
			w.Write(algName);
			w.WriteAsString(blob);
			w.WriteAsString(sigBlob.ToByteArray());
			TransmitPacket(w.ToByteArray());
			CheckAuthResult(ReceiveReply());
		}

		/// <summary>
		/// rsa-sha2-512 or -256 when the server lists them in server-sig-algs, else ssh-rsa
		/// </summary>
		private PublicKeyAlgorithm ChooseRSASignatureAlgorithm()
		{
			string algs = _cInfo._serverSignatureAlgorithms;
			if (algs != null)
			{
				List<string> names = new List<string>(algs.Split(','));
				// rsa-sha2-512 is preferred over rsa-sha2-256 when the server lists both.
				if (names.Contains(SSH2Util.RSA_512_HOSTKEY_ALG_NAME))
					return PublicKeyAlgorithm.RSA_SHA2_512;
				if (names.Contains(SSH2Util.RSA_256_HOSTKEY_ALG_NAME))
					return PublicKeyAlgorithm.RSA_SHA2_256;
			}
			return PublicKeyAlgorithm.RSA;
		}

		private void CheckAuthResult(SSH2Packet p)
		{
			if (p.Type == (byte)PacketType.SSH_MSG_USERAUTH_SUCCESS)
				return;
			if (p.Type == (byte)PacketType.SSH_MSG_USERAUTH_FAILURE)
			{
				SSH2DataReader r = new SSH2DataReader(p.Data);
				r.ReadByte();
				string methods = Encoding.ASCII.GetString(r.ReadString());
				string msg = "Authentication failed for user '" + _param.UserName + "' (methods that can continue: " + methods + ")";
				log.Error(msg);
				throw new SSHAuthenticationException(msg);
			}
			throw new SSHException("Unexpected reply to authentication request: " + p.Type);
		}

		/// <summary>
		/// Next queued reply that is not a banner; throws when the connection failed or no
		/// reply came in time
		/// </summary>
		private SSH2Packet ReceiveReply()
		{
			while (true)
			{
				SSH2Packet p;
				if (!_replies.TryTake(out p, _param.Timeout))
					throw new SSHException("Timed out waiting for a reply from the server");
				// Fail and Close queue null to wake a waiting caller once the connection ends.
				if (p == null)
				{
					Exception e = _error;
					throw new SSHException(e != null ? e.Message : "Connection closed");
				}
				// Banners can arrive at any point during authentication and are skipped.
				if (p.Type == (byte)PacketType.SSH_MSG_USERAUTH_BANNER)
				{
					log.Debug("Authentication banner received");
					continue;
				}
				return p;
			}
		}

		// ---------------------------------------------------------------- channels

		internal override int NextChannelId()
		{
			// Ids are unique across threads and start at 0.
			return Interlocked.Increment(ref _nextChannelId) - 1;
		}

		/// <summary>
		/// Opens a session channel and asks for the request on it (subsystem or exec), waiting
		/// until the server agrees. The receiver's OnChannelReady is called before this returns.
		/// </summary>
		internal void OpenSessionChannel(SSH2Channel channel, ISSHChannelEventReceiver receiver, string request, string argument)
		{
			if (!_authenticated)
				throw new SSHException("Not authenticated");
			// Registered before Open, so the confirmation for this id finds the channel.
			lock (_channels)
				_channels[channel.LocalChannelID] = channel;
			channel.Open(receiver, request, argument);
		}

		internal void RemoveChannel(SSH2Channel channel)
		{
			lock (_channels)
				_channels.Remove(channel.LocalChannelID);
		}

		internal int ChannelCount
		{
			get { lock (_channels) return _channels.Count; }
		}

		// ---------------------------------------------------------------- sending

		/// <summary>
		/// Sends a packet, after any key exchange in progress has finished
		/// </summary>
		internal override void TransmitPacket(byte[] payload)
		{
			// Reset during key exchange. Fail sets it too, so waiters wake and then fail on
			// _closed.
			if (!_transmitAllowed.WaitOne(_param.Timeout))
				throw new SSHException("Timed out waiting for key exchange");
			TransmitRawPacket(payload);
		}

		/// <summary>
		/// Sends a packet at once (key exchange messages)
		/// </summary>
		internal void TransmitRawPacket(byte[] payload)
		{
			// Keeps sequence numbers and cipher state in the same order as the bytes written.
			// KeyExchanger's LockCommunication takes this same lock.
			lock (_sendLock)
			{
				if (_closed)
					throw new SSHException("Connection closed");
				byte[] packet = BuildPacket(payload);
				_stream.Write(packet, 0, packet.Length);
			}
		}

		/// <summary>
		/// Stops non-key-exchange packets until EndKeyExchange (our KEXINIT has gone out)
		/// </summary>
		internal void BeginKeyExchange()
		{
			_transmitAllowed.Reset();
		}

		/// <summary>
		/// Sends NEWKEYS and switches the sending side to the new keys at once
		/// </summary>
		internal void SendNewKeys(Cipher cipher, MAC mac, SSHCompression compression)
		{
			// The lock is re-entered by TransmitRawPacket, so no other packet can go between
			// NEWKEYS, which is sent with the old keys, and the switch.
			lock (_sendLock)
			{
				TransmitRawPacket(new byte[] { (byte)PacketType.SSH_MSG_NEWKEYS });
				_tCipher = cipher;
				_tMAC = mac;
				_tCompression = compression;
			}
		}

		internal void SetReceivingKeys(Cipher cipher, MAC mac, SSHCompression compression)
		{
			_packetBuilder.SetKeys(cipher, mac, compression);
		}

		internal void OnKeyExchangeComplete(byte[] sessionID)
		{
			if (_sessionID == null)
				_sessionID = sessionID;
			// Set when the server's NEWKEYS arrives, releasing the sends held by BeginKeyExchange.
			_transmitAllowed.Set();
			_kexDone.Set();
		}

		internal object SendLock
		{
			get { return _sendLock; }
		}

		private byte[] BuildPacket(byte[] payload)
		{
			if (_tCompression != null)
				payload = _tCompression.Compress(payload);
			bool aead = _tCipher is AESGCMCipher;
			bool etm = _tMAC != null && _tMAC.EncryptThenMac;
			// At least 8. For example, with no cipher and a 20-byte payload, aligned is 25, so
			// padding is 7 and the packet is 32 bytes.
			int blockSize = _tCipher == null ? 8 : Math.Max(8, _tCipher.BlockSize);
			// With encrypt-then-mac and AEAD the length stays in clear and is left out of the
			// padding's alignment.
			int aligned = (aead || etm) ? 1 + payload.Length : 5 + payload.Length;
			int padding = blockSize - (aligned % blockSize);
			// Padding must be at least 4 bytes. For example, a remainder of 6 with block 8 gives
			// padding 2, which becomes 10.
			if (padding < 4)
				padding += blockSize;
			int packetLength = 1 + payload.Length + padding;
			byte[] packet = new byte[4 + packetLength];
			SSHUtil.WriteIntToByteArray(packet, 0, packetLength);
			packet[4] = (byte)padding;
			Buffer.BlockCopy(payload, 0, packet, 5, payload.Length);
			byte[] pad = new byte[padding];
			_param.Random.GetBytes(pad);
			Buffer.BlockCopy(pad, 0, packet, 5 + payload.Length, padding);

			byte[] result;
			if (aead)
			{
				result = new byte[packet.Length + AESGCMCipher.TAG_SIZE];
				_tCipher.Encrypt(packet, 0, packet.Length, result, 0);
			}
			else if (etm)
			{
				byte[] mac;
				byte[] encrypted = (byte[])packet.Clone();
				// Only padding length, payload and padding are encrypted. The length stays in
				// clear.
				if (_tCipher != null)
					_tCipher.Encrypt(packet, 4, packetLength, encrypted, 4);
				// The MAC covers the clear length and the ciphertext.
				mac = ComputeMAC(_tMAC, _tSequence, encrypted, 0, encrypted.Length);
				result = Concat(encrypted, mac);
			}
			else
			{
				// Encrypt-and-MAC: the MAC is computed over the plaintext packet.
				byte[] mac = _tMAC == null ? new byte[0] : ComputeMAC(_tMAC, _tSequence, packet, 0, packet.Length);
				byte[] encrypted = packet;
				if (_tCipher != null)
				{
					encrypted = new byte[packet.Length];
					_tCipher.Encrypt(packet, 0, packet.Length, encrypted, 0);
				}
				result = Concat(encrypted, mac);
			}
			// Counts every packet, including those sent before any keys. The uint wraps at 2^32.
			_tSequence++;
			return result;
		}

		internal static byte[] ComputeMAC(MAC mac, uint sequence, byte[] data, int offset, int length)
		{
			byte[] buf = new byte[4 + length];
			// The cast keeps the bits, so sequence numbers above int.MaxValue are written
			// correctly.
			SSHUtil.WriteIntToByteArray(buf, 0, (int)sequence);
			Buffer.BlockCopy(data, offset, buf, 4, length);
			return mac.ComputeHash(buf, 0, buf.Length);
		}

		private static byte[] Concat(byte[] a, byte[] b)
		{
			byte[] r = new byte[a.Length + b.Length];
			Buffer.BlockCopy(a, 0, r, 0, a.Length);
			Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
			return r;
		}

		// ---------------------------------------------------------------- receiving

		/// <summary>
		/// Called on the receive thread for each packet, in order
		/// </summary>
		internal void ProcessPacket(SSH2Packet packet)
		{
			byte type = packet.Type;
			if (log.DebugEnabled)
				log.Debug("Received packet type {0} ({1} bytes)", type, packet.Data.Length);
			switch (type)
			{
				case (byte)PacketType.SSH_MSG_DISCONNECT:
				{
					SSH2DataReader r = new SSH2DataReader(packet.Data);
					r.ReadByte();
					int code = r.ReadInt32();
					string msg = Encoding.UTF8.GetString(r.ReadString());
					log.Debug("Disconnect received: " + msg + " (code=" + code + ")");
					Fail(new SSHException("Disconnected by server: " + msg), code, msg);
					return;
				}
				case (byte)PacketType.SSH_MSG_IGNORE:
					if (_eventReceiver != null)
						_eventReceiver.OnIgnoreMessage(packet.Data);
					return;
				case (byte)PacketType.SSH_MSG_DEBUG:
				{
					SSH2DataReader r = new SSH2DataReader(packet.Data);
					r.ReadByte();
					bool display = r.ReadBool();
					if (_eventReceiver != null)
						_eventReceiver.OnDebugMessage(display, r.ReadString());
					return;
				}
				case (byte)PacketType.SSH_MSG_UNIMPLEMENTED:
					log.Warn("Server reports an unimplemented message");
					return;
				case (byte)PacketType.SSH_MSG_EXT_INFO:
					ProcessExtensionInfo(packet);
					return;
				case (byte)PacketType.SSH_MSG_GLOBAL_REQUEST:
				{
					SSH2DataReader r = new SSH2DataReader(packet.Data);
					r.ReadByte();
					string name = Encoding.ASCII.GetString(r.ReadString());
					log.Debug("Global request '" + name + "' refused");
					if (r.ReadBool())
						TransmitPacket(new byte[] { (byte)PacketType.SSH_MSG_REQUEST_FAILURE });
					return;
				}
				case (byte)PacketType.SSH_MSG_CHANNEL_OPEN:
				{
					SSH2DataReader r = new SSH2DataReader(packet.Data);
					r.ReadByte();
					r.ReadString();
					int sender = r.ReadInt32();
					SSH2DataWriter w = new SSH2DataWriter();
					w.WritePacketType(PacketType.SSH_MSG_CHANNEL_OPEN_FAILURE);
					w.Write(sender);
					w.Write(1); // administratively prohibited
					w.Write("Channels from the server are refused");
					w.Write("");
					TransmitPacket(w.ToByteArray());
					return;
				}
			}
			// Messages 30 to 49 belong to the key exchange method (RFC 4250).
			if (type == (byte)PacketType.SSH_MSG_KEXINIT || type == (byte)PacketType.SSH_MSG_NEWKEYS || (type >= 30 && type <= 49))
			{
				_kex.ProcessPacket(packet);
				return;
			}
			// Messages 91 to 100 start with the recipient channel id. 90 (open) is handled above.
			if (type >= (byte)PacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION && type <= (byte)PacketType.SSH_MSG_CHANNEL_FAILURE)
			{
				SSH2DataReader r = new SSH2DataReader(packet.Data);
				r.ReadByte();
				int id = r.ReadInt32();
				SSH2Channel channel;
				lock (_channels)
					_channels.TryGetValue(id, out channel);
				if (channel == null)
					log.Warn("Packet " + type + " for unknown channel " + id);
				else
					channel.ProcessPacket(type, r);
				return;
			}
			// The rest go to ReceiveReply: service accept and authentication replies.
			_replies.Add(packet);
		}

		private void ProcessExtensionInfo(SSH2Packet packet)
		{
			SSH2DataReader r = new SSH2DataReader(packet.Data);
			r.ReadByte();
			int count = r.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				string name = Encoding.ASCII.GetString(r.ReadString());
				string value = Encoding.ASCII.GetString(r.ReadString());
				log.Debug("Server extension: " + name + "=" + value);
				if (name == AbstractKeyExchanger.SERVER_SIG_ALGS)
					_cInfo._serverSignatureAlgorithms = value;
			}
		}

		/// <summary>
		/// Ends the connection after an error or the server's disconnect: waiting callers and
		/// channels are told, and the socket is closed
		/// </summary>
		internal void Fail(Exception error, int code, string msg)
		{
			if (_error == null)
				_error = error;
			bool wasClosed = _closed;
			_closed = true;
			_kexDone.Set();
			_transmitAllowed.Set();
			_replies.Add(null);
			List<SSH2Channel> channels;
			lock (_channels)
				channels = new List<SSH2Channel>(_channels.Values);
			foreach (SSH2Channel channel in channels)
				channel.OnConnectionLost(error);
			if (!wasClosed && _eventReceiver != null)
			{
				// A nonzero code means the server disconnected, and it is reported as a close, not
				// an error.
				if (code != 0)
					_eventReceiver.OnConnectionClosed(code, msg);
				else
					_eventReceiver.OnError(error, msg);
			}
			CloseSocket();
		}

		internal void OnSocketClosed()
		{
			if (!_closed)
				Fail(new SSHException("Connection closed by the server"), 0, "Connection closed by the server");
		}

		internal override void Close()
		{
			if (_closed)
				return;
			log.Debug("Closing connection");
			try
			{
				SSH2DataWriter w = new SSH2DataWriter();
				w.WritePacketType(PacketType.SSH_MSG_DISCONNECT);
				w.Write(11); // SSH_DISCONNECT_BY_APPLICATION
				w.Write("bye");
				w.Write("");
				// Raw, so it does not wait behind a key exchange in progress.
				TransmitRawPacket(w.ToByteArray());
			}
			catch (Exception e)
			{
				log.Debug("Failed to send disconnect: " + e.Message);
			}
			// Set only after the send, because TransmitRawPacket throws once the connection is
			// closed.
			_closed = true;
			_replies.Add(null);
			CloseSocket();
			if (_eventReceiver != null)
				_eventReceiver.OnConnectionClosed(11, "Closed by client");
		}

		private void CloseSocket()
		{
			_closed = true;
			try
			{
				if (_stream != null)
					_stream.Close();
			}
			catch (Exception) { }
		}
	}

	/// <summary>
	/// Cuts the received bytes into packets: decrypts, checks the MAC, and hands each
	/// payload to the connection
	/// </summary>
	internal class SSH2PacketBuilder : IDataHandler
	{
		private static Logger log = Logger.GetLogger("SSH2PacketBuilder");

		private SSH2Connection _connection;
		private MemoryStream _held = new MemoryStream();
		private bool _started;
		/// <summary>
		/// Grows as needed, and at least doubles each time.
		/// </summary>
		private byte[] _buffer = new byte[0x10000];
		private int _count;
		private uint _sequence;
		private Cipher _cipher;
		private MAC _mac;
		private SSHCompression _compression;
		/// <summary>First block decrypted, while the rest of its packet is awaited</summary>
		private byte[] _head;
		private int _packetLength = -1;

		internal SSH2PacketBuilder(SSH2Connection connection)
		{
			_connection = connection;
		}

		/// <summary>
		/// The keys for packets after the current one
		/// </summary>
		internal void SetKeys(Cipher cipher, MAC mac, SSHCompression compression)
		{
			// Called on the receive thread while NEWKEYS is processed inside Process, so the very
			// next packet is read with these keys.
			_cipher = cipher;
			_mac = mac;
			_compression = compression;
		}

		internal void Start(byte[] surplus)
		{
			// Shares the lock with Update, so held bytes are not mixed with new arrivals.
			lock (this)
			{
				_started = true;
				byte[] held = _held.ToArray();
				// Surplus bytes arrived before the held ones and must come first.
				Append(surplus, 0, surplus.Length);
				Append(held, 0, held.Length);
				Process();
			}
		}

		public void Update(byte[] data, int offset, int length)
		{
			lock (this)
			{
				if (!_started)
				{
					_held.Write(data, offset, length);
					return;
				}
				try
				{
					Append(data, offset, length);
					Process();
				}
				catch (Exception e)
				{
					log.Error("Failed to read packet", e);
					_connection.Fail(e, 0, e.Message);
				}
			}
		}

		public void OnClosed()
		{
			_connection.OnSocketClosed();
		}

		public void OnError(Exception error, string description)
		{
			_connection.Fail(error, 0, description);
		}

		private void Append(byte[] data, int offset, int length)
		{
			if (_count + length > _buffer.Length)
			{
				byte[] b = new byte[Math.Max(_buffer.Length * 2, _count + length)];
				Buffer.BlockCopy(_buffer, 0, b, 0, _count);
				_buffer = b;
			}
			Buffer.BlockCopy(data, offset, _buffer, _count, length);
			_count += length;
		}

		private void Consume(int length)
		{
			// Moves the unread bytes to the start of the buffer.
			Buffer.BlockCopy(_buffer, length, _buffer, 0, _count - length);
			_count -= length;
		}

		private void Process()
		{
			while (true)
			{
				byte[] payload = NextPayload();
				if (payload == null)
					return;
				_connection.ProcessPacket(new SSH2Packet(payload));
			}
		}

		/// <summary>
		/// The next whole packet's payload, or null when more bytes are needed
		/// </summary>
		private byte[] NextPayload()
		{
			bool aead = _cipher is AESGCMCipher;
			bool etm = _mac != null && _mac.EncryptThenMac;
			int macSize = aead ? AESGCMCipher.TAG_SIZE : (_mac == null ? 0 : _mac.Size);
			byte[] packet; // length, padding length, payload, padding: in clear
			// In these modes the length is readable without decrypting anything.
			if (aead || etm || _cipher == null)
			{
				if (_count < 4)
					return null;
				int length = SSHUtil.ReadInt32(_buffer, 0);
				CheckLength(length);
				int total = 4 + length + macSize;
				if (_count < total)
					return null;
				packet = new byte[4 + length];
				if (aead)
				{
					Buffer.BlockCopy(_buffer, 0, packet, 0, 4);
					// Given the whole packet with its tag. The plaintext after the length goes to
					// packet from offset 4.
					_cipher.Decrypt(_buffer, 0, total, packet, 4);
				}
				else
				{
					if (etm)
						CheckMAC(_buffer, 0, 4 + length, _buffer, 4 + length);
					Buffer.BlockCopy(_buffer, 0, packet, 0, 4);
					if (_cipher != null)
						_cipher.Decrypt(_buffer, 4, length, packet, 4);
					else
						Buffer.BlockCopy(_buffer, 4, packet, 4, length);
					if (!etm && _mac != null)
						CheckMAC(packet, 0, packet.Length, _buffer, 4 + length);
				}
				Consume(total);
			}
			else
			{
				int blockSize = _cipher.BlockSize;
				// The first block is decrypted only once and kept across calls. Decrypting it
				// again would advance the cipher state.
				if (_head == null)
				{
					if (_count < blockSize)
						return null;
					_head = new byte[blockSize];
					_cipher.Decrypt(_buffer, 0, blockSize, _head, 0);
					_packetLength = SSHUtil.ReadInt32(_head, 0);
					CheckLength(_packetLength);
				}
				int total = 4 + _packetLength + macSize;
				if (_count < total)
					return null;
				packet = new byte[4 + _packetLength];
				Buffer.BlockCopy(_head, 0, packet, 0, blockSize);
				_cipher.Decrypt(_buffer, blockSize, packet.Length - blockSize, packet, blockSize);
				if (_mac != null)
					CheckMAC(packet, 0, packet.Length, _buffer, packet.Length);
				Consume(total);
				_head = null;
			}
			// Incremented after the MAC check, which uses the packet's own sequence number.
			_sequence++;
			int padding = packet[4];
			int payloadLength = packet.Length - 5 - padding;
			// Rejects a padding length larger than the packet.
			if (payloadLength < 0)
				throw new SSHException("Bad padding length " + padding);
			byte[] payload = new byte[payloadLength];
			Buffer.BlockCopy(packet, 5, payload, 0, payloadLength);
			if (_compression != null)
				payload = _compression.Uncompress(payload);
			return payload;
		}

		private void CheckLength(int length)
		{
			// Packet length must be between 5 and 262144 bytes.
			if (length < 5 || length > 0x40000)
				throw new SSHException("Bad packet length " + length);
		}

		private void CheckMAC(byte[] data, int offset, int length, byte[] mac, int macOffset)
		{
			byte[] expected = SSH2Connection.ComputeMAC(_mac, _sequence, data, offset, length);
			for (int i = 0; i < expected.Length; i++)
			{
				if (mac[macOffset + i] != expected[i])
					throw new SSHException("MAC Error");
			}
		}
	}
}
