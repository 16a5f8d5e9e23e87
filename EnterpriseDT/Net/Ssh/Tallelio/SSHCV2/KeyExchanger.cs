using System;
using System.Text;
using System.Threading;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using BCBigInteger = Org.BouncyCastle.Math.BigInteger;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2
{
	/// <summary>
	/// The client side of key exchange: ECDH over the NIST curves, Diffie-Hellman over the
	/// fixed groups and group exchange. The server's host key is checked, then both sides
	/// switch to keys derived from the shared secret.
	/// </summary>
	internal class KeyExchanger : AbstractKeyExchanger
	{
		private static Logger log = Logger.GetLogger("KeyExchanger");

		private SSH2Connection _con;
		private byte[] _K_S;
		private int _gexMin, _gexPreferred, _gexMax;

		internal KeyExchanger(SSH2Connection con, SSHConnectionParameter param, SSH2ConnectionInfo info)
			: base(param, info, null)
		{
			_con = con;
		}

		/// <summary>
		/// Sends our KEXINIT; the rest follows as the server's messages arrive
		/// </summary>
		internal void StartExchange()
		{
			// A fresh event for each exchange. FinishExchange sets it once our NEWKEYS has gone
			// out.
			_newKeyEvent = new ManualResetEvent(false);
			// Blocks ordinary sends on the connection until the server's NEWKEYS arrives.
			_con.BeginKeyExchange();
			AsyncStartReexchange();
		}

		internal override void TransmitPacket(byte[] payload)
		{
			_con.TransmitRawPacket(payload);
		}

		internal override void LockCommunication()
		{
			Monitor.Enter(_con.SendLock);
		}

		internal override void UnlockCommunication()
		{
			// The check lets this be called from a thread that does not hold the lock without
			// throwing.
			if (Monitor.IsEntered(_con.SendLock))
				Monitor.Exit(_con.SendLock);
		}

		/// <summary>
		/// Switches the receiving side; the sending side switched when NEWKEYS went out
		/// </summary>
		internal override void RefreshKeys()
		{
			// Letters 'B', 'D' and 'F' give the server-to-client IV, key and MAC key (RFC 4253
			// section 7.2). The sending side uses 'A', 'C' and 'E'.
			CipherAlgorithm rc = _cInfo._algorithmForReception;
			MACAlgorithm rm = _cInfo._macForReception;
			Cipher cipher = CipherFactory.CreateCipher(rc, DeriveKey(_k, _hash, 'D', CipherFactory.GetKeySize(rc)),
				DeriveKey(_k, _hash, 'B', CipherFactory.GetIVSize(rc)));
			MAC mac = CipherFactory.IsAEAD(rc) ? null : MACFactory.CreateMAC(rm, DeriveKey(_k, _hash, 'F', MACFactory.GetKeySize(rm)));
			_con.SetReceivingKeys(cipher, mac, CompressionFactory.CreateCompression(_cInfo._compressionForReception, CompressionType.INFLATER));
		}

		internal void ProcessPacket(SSH2Packet packet)
		{
			try
			{
				byte type = packet.Type;
				if (type == (byte)PacketType.SSH_MSG_KEXINIT)
				{
					// In any other state our KEXINIT has already gone out, so it is not sent
					// twice.
					if (_status == Status.FINISHED || _status == Status.INITIAL)
					{
						// The server starts a new exchange: answer with our KEXINIT first.
						StartExchange();
					}
					ProcessKEXINIT(packet);
					// The server guessed the method wrongly, so the packet it sent on that guess
					// is dropped (RFC 4253 section 7).
					if (firstKexPacketFollows && !kexGuessCorrect)
						ignoreNextPacket = true;
					// Sent only after ProcessKEXINIT, because the first message depends on the
					// negotiated method.
					SendKeyExchangeInit();
				}
				else if (ignoreNextPacket)
				{
					ignoreNextPacket = false;
				}
				else if (type == (byte)PacketType.SSH_MSG_NEWKEYS)
				{
					ProcessNEWKEYS(packet);
					log.Debug("Received SSH_MSG_NEWKEYS");
					_con.OnKeyExchangeComplete(_sessionID);
				}
				else if (_status == Status.WAIT_KEXDH_GEX_GROUP && type == (byte)PacketType.SSH_MSG_KEX_DH_GEX_GROUP)
				{
					SSH2DataReader r = new SSH2DataReader(packet.Data);
					// Skips the message type byte. The same applies to every reader started on
					// packet.Data.
					r.ReadByte();
					_p = r.ReadMPInt();
					_g = r.ReadMPInt();
					log.Debug("Group exchange: {0}-bit prime received", _p.bitCount());
					SendDHInit(PacketType.SSH_MSG_KEX_DH_GEX_INIT);
					// The state changes only after the send, so a reply arriving earlier would not
					// match.
					_status = Status.WAIT_KEXDH_GEX_REPLY;
				}
				else if ((_status == Status.WAIT_KEXDH_REPLY && type == (byte)PacketType.SSH_MSG_KEXDH_REPLY)
					|| (_status == Status.WAIT_KEXDH_GEX_REPLY && type == (byte)PacketType.SSH_MSG_KEX_DH_GEX_REPLY))
				{
					ProcessDHReply(packet);
				}
				else if (_status == Status.WAIT_KEX_ECDH_REPLY && type == (byte)PacketType.SSH_MSG_KEX_ECDH_REPLY)
				{
					ProcessECDHReply(packet);
				}
				else
					throw new SSHException("Unexpected key exchange message " + type + " in state " + _status);
			}
			catch (Exception e)
			{
				log.Error("Key exchange failed", e);
				// Code 0 makes Fail report the error through OnError rather than
				// OnConnectionClosed.
				_con.Fail(e, 0, e.Message);
			}
		}

		private bool IsECDH
		{
			get
			{
				KeyExchangeMethod m = _cInfo._keyExchangeMethod;
				return m == KeyExchangeMethod.ECDHsha2Nistp256 || m == KeyExchangeMethod.ECDHsha2Nistp384 || m == KeyExchangeMethod.ECDHsha2Nistp521;
			}
		}

		private bool IsGroupExchange
		{
			get
			{
				KeyExchangeMethod m = _cInfo._keyExchangeMethod;
				return m == KeyExchangeMethod.DiffieHellmanGroupExchangeSha1 || m == KeyExchangeMethod.DiffieHellmanGroupExchangeSha256;
			}
		}

		private void SendKeyExchangeInit()
		{
			if (IsECDH)
			{
				Org.BouncyCastle.Asn1.X9.X9ECParameters x9 = GetCurve(_cInfo._keyExchangeMethod);
				_ecDomain = new ECDomainParameters(x9);
				AsymmetricCipherKeyPair pair = GenerateKeyPair(_ecDomain);
				_D_C = pair.Private;
				// Uncompressed point encoding. These exact bytes are hashed again as Q_C in
				// ProcessECDHReply.
				_Q_C = ((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false);
				SSH2DataWriter w = new SSH2DataWriter();
				w.WritePacketType(PacketType.SSH_MSG_KEX_ECDH_INIT);
				w.WriteAsString(_Q_C);
				TransmitPacket(w.ToByteArray());
				_status = Status.WAIT_KEX_ECDH_REPLY;
			}
			else if (IsGroupExchange)
			{
				// Kept in fields because the exchange hash must repeat the values that were sent.
				_gexMin = DH_GROUP_EXHANGE_MIN_SIZE;
				_gexPreferred = DH_PREFERRED_GROUP_EXHANGE_SIZE;
				_gexMax = DH_GROUP_EXHANGE_MAX_SIZE;
				SSH2DataWriter w = new SSH2DataWriter();
				w.WritePacketType(PacketType.SSH_MSG_KEX_DH_GEX_REQUEST);
				w.Write(_gexMin);
				w.Write(_gexPreferred);
				w.Write(_gexMax);
				TransmitPacket(w.ToByteArray());
				_status = Status.WAIT_KEXDH_GEX_GROUP;
			}
			else
			{
				_p = DH_PRIME;
				_g = new BigInteger(2);
				SendDHInit(PacketType.SSH_MSG_KEXDH_INIT);
				_status = Status.WAIT_KEXDH_REPLY;
			}
		}

		private void SendDHInit(PacketType type)
		{
			// A 512-bit exponent (or less for small primes) is plenty for the groups' strength.
			int bytes = Math.Min(64, _p.getBytes().Length - 1);
			byte[] x = new byte[bytes];
			_param.Random.GetBytes(x);
			// Keeps the first byte nonzero, so the exponent never loses its leading byte.
			x[0] |= 0x40;
			_x = new BigInteger(x);
			_e = _g.modPow(_x, _p);
			SSH2DataWriter w = new SSH2DataWriter();
			w.WritePacketType(type);
			w.Write(_e);
			TransmitPacket(w.ToByteArray());
		}

		private void ProcessDHReply(SSH2Packet packet)
		{
			SSH2DataReader r = new SSH2DataReader(packet.Data);
			r.ReadByte();
			_K_S = r.ReadString();
			BigInteger f = r.ReadMPInt();
			byte[] signature = r.ReadString();
			// Shared secret K = f^x mod p.
			_k = f.modPow(_x, _p);

			SSH2DataWriter w = StartHash();
			// Group exchange adds min, preferred, max, p and g between K_S and e (RFC 4419). A
			// different order changes H, and the host's signature no longer verifies.
			if (IsGroupExchange)
			{
				w.Write(_gexMin);
				w.Write(_gexPreferred);
				w.Write(_gexMax);
				w.Write(_p);
				w.Write(_g);
			}
			w.Write(_e);
			w.Write(f);
			w.Write(_k);
			FinishExchange(w.ToByteArray(), signature);
		}

		private void ProcessECDHReply(SSH2Packet packet)
		{
			SSH2DataReader r = new SSH2DataReader(packet.Data);
			r.ReadByte();
			_K_S = r.ReadString();
			byte[] Q_S = r.ReadString();
			byte[] signature = r.ReadString();

			ECPublicKeyParameters serverKey = new ECPublicKeyParameters(_ecDomain.Curve.DecodePoint(Q_S), _ecDomain);
			ECDHBasicAgreement agreement = new ECDHBasicAgreement();
			agreement.Init(_D_C);
			BCBigInteger k = agreement.CalculateAgreement(serverKey);
			// Rebuilt from unsigned bytes so K is written as a positive mpint, matching the
			// server's hash.
			_k = new BigInteger(k.ToByteArrayUnsigned());

			SSH2DataWriter w = StartHash();
			// RFC 5656 hashes both points as strings, followed by K as an mpint.
			w.WriteAsString(_Q_C);
			w.WriteAsString(Q_S);
			w.Write(_k);
			FinishExchange(w.ToByteArray(), signature);
		}

		/// <summary>
		/// The fields of the exchange hash both methods share: V_C, V_S, I_C, I_S, K_S
		/// </summary>
		private SSH2DataWriter StartHash()
		{
			SSH2DataWriter w = new SSH2DataWriter();
			w.Write(_cInfo._clientVersionString);
			w.Write(_cInfo._serverVersionString);
			w.WriteAsString(_localKEXINITPayload);
			w.WriteAsString(_remoteKEXINITPayload);
			w.WriteAsString(_K_S);
			return w;
		}

		/// <summary>
		/// Hashes, checks the host key's signature of the hash and that the host key is known,
		/// then sends NEWKEYS with the new sending keys
		/// </summary>
		private void FinishExchange(byte[] hashInput, byte[] signatureBlob)
		{
			_hash = SSH2Util.CalcHash(CreateDigestFromAlgorithm(_cInfo._keyExchangeMethod), hashInput);
			// The first exchange's hash stays the session id across later exchanges. Only the keys
			// change.
			if (_sessionID == null)
				_sessionID = _hash;

			SSH2DataReader sr = new SSH2DataReader(signatureBlob);
			string sigAlg = Encoding.ASCII.GetString(sr.ReadString());
			byte[] sig = sr.ReadString();
			PublicKey hostKey = new PublicKeyFactory().GeneratePublicKey(_K_S, sigAlg);
			// A host key of another type than the one negotiated is refused, even if its signature
			// is valid.
			if (hostKey.Algorithm != _cInfo._algorithmForHostKeyVerification)
				throw new SSHException("Host key signature is " + sigAlg + ", not the negotiated "
					+ SSH2Util.PublicKeyAlgorithmName(_cInfo._algorithmForHostKeyVerification));
			byte[] signed = _hash;
			// DSA keys verify over SHA-1 of H. All other key types verify over H itself.
			if (hostKey is DsaPublicKey)
				signed = SSH2Util.CalcHash(new Org.BouncyCastle.Crypto.Digests.Sha1Digest(), _hash);
			hostKey.Verify(signed, sig);
			log.Debug("Host key signature verified (" + sigAlg + ")");
			_cInfo._hostkey = hostKey;
			// With no KeyCheck set, any host key whose signature verifies is accepted.
			if (_param.KeyCheck != null && !_param.KeyCheck(_param.Host, _param.Port, hostKey))
				throw new SSHException("The server's host key (" + hostKey.Fingerprint + ") was not accepted");

			CipherAlgorithm tc = _cInfo._algorithmForTransmission;
			MACAlgorithm tm = _cInfo._macForTransmission;
			Cipher cipher = CipherFactory.CreateCipher(tc, DeriveKey(_k, _hash, 'C', CipherFactory.GetKeySize(tc)),
				DeriveKey(_k, _hash, 'A', CipherFactory.GetIVSize(tc)));
			MAC mac = CipherFactory.IsAEAD(tc) ? null : MACFactory.CreateMAC(tm, DeriveKey(_k, _hash, 'E', MACFactory.GetKeySize(tm)));
			// The sending side switches right after NEWKEYS goes out. The receiving side waits for
			// the server's NEWKEYS (RefreshKeys).
			_con.SendNewKeys(cipher, mac, CompressionFactory.CreateCompression(_cInfo._compressionForTransmission, CompressionType.DEFLATER));
			_status = Status.WAIT_NEWKEYS;
			_newKeyEvent.Set();
		}

		// ------------------------------------------------------------ negotiation

		private static T Decide<T>(T[] preferred, string serverList, Func<T, string> name, string title)
		{
			// Our preference order wins, and the server's order is ignored. An empty preference
			// array always throws.
			string[] offered = serverList.Split(',');
			foreach (T p in preferred)
			{
				string n = name(p);
				if (Array.IndexOf(offered, n) >= 0)
					return p;
			}
			throw new SSHException("No " + title + " in common with the server (server offers " + serverList + ")");
		}

		protected override KeyExchangeMethod DecideKeyExchangeMethod(string data)
		{
			KeyExchangeMethod m = Decide(_param.PreferableKeyExchangeMethods, data, SSH2Util.KeyExchangeMethodName, "key exchange method");
			CheckAlgorithmSupport("key exchange", data, SSH2Util.KeyExchangeMethodName(m));
			return m;
		}

		protected override PublicKeyAlgorithm DecideHostKeyAlgorithm(string data)
		{
			PublicKeyAlgorithm a = Decide(PreferredAvailableAlgorithms(), data, SSH2Util.PublicKeyAlgorithmName, "host key algorithm");
			CheckAlgorithmSupport("host key", data, SSH2Util.PublicKeyAlgorithmName(a));
			return a;
		}

		protected override CipherAlgorithm DecideCipherAlgorithm(string data)
		{
			return Decide(_param.PreferableCipherAlgorithms, data, CipherFactory.AlgorithmToSSH2Name, "cipher");
		}

		protected override CompressionAlgorithm DecideCompressionAlgorithm(string data)
		{
			return Decide(_param.PreferableCompressionAlgorithms, data, CompressionFactory.AlgorithmToSSH2Name, "compression");
		}

		protected override MACAlgorithm DecideMACAlgorithm(string data)
		{
			return Decide(_param.PreferableMACAlgorithms, data, MACFactory.AlgorithmToSSH2Name, "MAC");
		}

		protected override string GetExtensionNegotiationString()
		{
			return CLIENT_EXT_NEG;
		}

		protected override void ProcessKEXINITRemainder(Encoding enc, SSH2DataReader re)
		{
			// The name-lists come in the fixed KEXINIT order: ciphers, MACs, compression,
			// languages, each client-to-server then server-to-client. Reading them out of order
			// misassigns them.
			string c2s = enc.GetString(re.ReadString());
			string s2c = enc.GetString(re.ReadString());
			_cInfo._supportedCipherAlgorithms = s2c;
			_cInfo._algorithmForTransmission = DecideCipherAlgorithm(c2s);
			_cInfo._algorithmForReception = DecideCipherAlgorithm(s2c);
			string m2s = enc.GetString(re.ReadString());
			string s2m = enc.GetString(re.ReadString());
			_cInfo._supportedMACAlgorithms = s2m;
			// AEAD ciphers carry their own MAC; the MAC lists are not used with them.
			if (!CipherFactory.IsAEAD(_cInfo._algorithmForTransmission))
				_cInfo._macForTransmission = DecideMACAlgorithm(m2s);
			if (!CipherFactory.IsAEAD(_cInfo._algorithmForReception))
				_cInfo._macForReception = DecideMACAlgorithm(s2m);
			string z2s = enc.GetString(re.ReadString());
			string s2z = enc.GetString(re.ReadString());
			_cInfo._supportedCompressionAlgorithms = s2z;
			_cInfo._compressionForTransmission = DecideCompressionAlgorithm(z2s);
			_cInfo._compressionForReception = DecideCompressionAlgorithm(s2z);
			re.ReadString(); // languages client to server
			re.ReadString(); // languages server to client
			// Read here, and used in ProcessPacket to drop a wrongly guessed packet.
			firstKexPacketFollows = re.ReadBool();
			re.ReadInt32(); // reserved
		}
	}
}
