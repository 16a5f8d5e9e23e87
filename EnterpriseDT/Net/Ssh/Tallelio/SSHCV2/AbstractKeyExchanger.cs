/*
 * Drives the negotiation half of an SSH2 key exchange and supplies the shared pieces that concrete
 * exchangers build on. SendKEXINIT builds and sends the local algorithm lists and moves the state
 * machine to its first wait state. ProcessKEXINIT parses the peer's lists, passes each choice to
 * an abstract Decide method, and leaves the rest of the packet to ProcessKEXINITRemainder. Once a
 * subclass has finished the Diffie-Hellman or ECDH steps, ProcessNEWKEYS waits on _newKeyEvent,
 * then refreshes keys under the communication lock and marks the exchange finished. Helpers pick
 * the hash, curve or fixed prime for the negotiated method and stretch the shared secret into key
 * material; choices are written into the shared SSH2ConnectionInfo.
 */
using System;
using EnterpriseDT.Util;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using System.Threading;
using EnterpriseDT.Util.Debug;
using System.Text;
using System.Security.Cryptography;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;


namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2
{
	/// <summary>
	/// this class supports key exchange negotiation
	/// </summary>
	internal abstract class AbstractKeyExchanger
	{
        static Logger log = Logger.GetLogger("AbstractKeyExchanger");

		/// <summary>
		/// Size bounds for Diffie-Hellman group exchange, ordered minimum &lt;= preferred &lt;=
		/// maximum (1024 &lt;= 2048 &lt;= 8192).
		/// </summary>
		protected const int DH_GROUP_EXHANGE_MIN_SIZE = 1024;
		protected const int DH_PREFERRED_GROUP_EXHANGE_SIZE = 2048;
		protected const int DH_GROUP_EXHANGE_MAX_SIZE = 8192;
		protected const string CLIENT_EXT_NEG = "ext-info-c";
		protected const string SERVER_EXT_NEG = "ext-info-s";

		/// <summary>
		/// Public key authentication signature negotiation as in 
		/// https://tools.ietf.org/id/draft-farrell-ssh-ns-00.txt
		/// </summary>
		internal static string SERVER_SIG_ALGS = "server-sig-algs";

		/// <summary> DH parameters. static to accelerate</summary>
		protected static BigInteger _dh_prime_group1 = null;

		/// <summary> DH parameters. static to accelerate</summary>
		protected static BigInteger _dh_prime_group14 = null;

		/// <summary> DH parameters. static to accelerate</summary>
		protected static BigInteger _dh_prime_group15 = null;

		/// <summary> DH parameters. static to accelerate</summary>
		protected static BigInteger _dh_prime_group16 = null;

		/// <summary> DH parameters. static to accelerate</summary>
		protected static BigInteger _dh_prime_group17 = null;

		/// <summary> DH parameters. static to accelerate</summary>
		protected static BigInteger _dh_prime_group18 = null;

		/// <summary>
		/// States of one exchange, read through ExchangeStatus. In the code shown, SendKEXINIT sets
		/// WAIT_KEXINIT or WAIT_KEXDH_GEX_REQUEST, ProcessNEWKEYS sets FINISHED, and the
		/// constructor, AsyncStartReexchange and ReinitialiseStatus reset to INITIAL.
		/// </summary>
		internal enum Status 
		{
			INITIAL = 0, 
			WAIT_KEXINIT = 1,
			WAIT_KEXDH_INIT = 2,
            WAIT_KEX_ECDH_INIT = 3,
			WAIT_KEXDH_REPLY = 4,
            WAIT_KEX_ECDH_REPLY = 5,
            WAIT_KEXDH_GEX_REQUEST = 6,
            WAIT_KEXDH_GEX_GROUP = 7,
            WAIT_KEXDH_GEX_INIT = 8,
            WAIT_KEXDH_GEX_REPLY = 9,
            WAIT_NEWKEYS = 10,
            FINISHED = 11
        };

		protected SSHConnectionParameter _param;
		protected SSH2ConnectionInfo _cInfo;
		/// <summary>
		/// Whole peer KEXINIT payload as received, including its type byte and cookie; the matching
		/// local bytes are kept in _localKEXINITPayload exactly as they were transmitted.
		/// </summary>
		protected byte[] _remoteKEXINITPayload;
		protected byte[] _localKEXINITPayload;
		/// <summary>
		/// True when the peer is taken to have begun the exchange; cleared only by
		/// AsyncStartReexchange and set again by the constructor and ReinitialiseStatus.
		/// SendKEXINIT reads it to pick its wait state.
		/// </summary>
		protected bool _startedByRemote;
		protected Status _status;
		/// <summary>
		/// Starts true and is cleared by CheckAlgorithmSupport once any checked algorithm is not
		/// the first entry in the peer's list.
		/// </summary>
		protected bool kexGuessCorrect = true;
		protected bool firstKexPacketFollows = false;
        protected bool ignoreNextPacket = false;

		protected BigInteger _x, _e, _k, _p, _g;	// diffie hellman variables
		protected byte[] _hash;	// the value H
		/// <summary>
		/// Supplied by the constructor and appended to the first hash input of every DeriveKey
		/// call.
		/// </summary>
		protected byte[] _sessionID;
        protected byte[] _Q_C;// the DH variable Q_C
        protected AsymmetricKeyParameter _D_C;
        protected ECDomainParameters _ecDomain;        


		protected Cipher _rc, _tc;	// receiving/transmitting cipher
		protected MAC _rm, _tm;		// receiving/transmitting mac
		protected SSHCompression _r_comp, _t_comp;	// receiving/transmitting compression
		/// <summary>
		/// ProcessNEWKEYS blocks on this event and then closes it, so each exchange needs a fresh
		/// instance.
		/// </summary>
		protected ManualResetEvent _newKeyEvent;	// event of renewed key

		/// <summary>
		/// Transport hooks: SendKEXINIT sends through TransmitPacket, and ProcessNEWKEYS calls
		/// LockCommunication, RefreshKeys and UnlockCommunication in that order.
		/// </summary>
		internal abstract void TransmitPacket(byte[] payload);
		internal abstract void LockCommunication();
		internal abstract void UnlockCommunication();
		internal abstract void RefreshKeys();

		/// <summary>
		/// Each Decide method receives the peer's comma-separated name list as sent in its KEXINIT.
		/// </summary>
		protected abstract KeyExchangeMethod DecideKeyExchangeMethod(string data);
		protected abstract PublicKeyAlgorithm DecideHostKeyAlgorithm(string data);
		protected abstract CipherAlgorithm DecideCipherAlgorithm(string data);
        protected abstract CompressionAlgorithm DecideCompressionAlgorithm(string data);
        protected abstract MACAlgorithm DecideMACAlgorithm(string data);
        protected abstract string GetExtensionNegotiationString();
		/// <summary>
		/// Receives the reader positioned just after the host key list, so it must read the
		/// remaining KEXINIT fields in wire order.
		/// </summary>
		protected abstract void ProcessKEXINITRemainder(Encoding enc, SSH2DataReader re);
		
		/// <summary>
		/// A new exchanger starts in INITIAL and assumes the peer began the exchange until
		/// AsyncStartReexchange says otherwise.
		/// </summary>
		internal AbstractKeyExchanger(SSHConnectionParameter param, SSH2ConnectionInfo cInfo, byte[] sessionID)
		{
			_param = param;
			_cInfo = cInfo;
			_sessionID = sessionID;
			_status = Status.INITIAL;
			_startedByRemote = true;
		}

		internal PublicKeyAlgorithm HostKeyAlgorithm
		{
			get
			{
				return _cInfo.AlgorithmForHostKeyVerification;
			}
		}

		internal Status ExchangeStatus
		{
			get
			{
				return _status;
			}
		}

		/// <summary>
		/// Clearing _startedByRemote before SendKEXINIT makes it choose WAIT_KEXINIT even if the
		/// previous negotiated method was group exchange.
		/// </summary>
		internal void AsyncStartReexchange()
		{
            _startedByRemote = false;
			_status = Status.INITIAL;
			SendKEXINIT();
		}

		/// <summary>
		/// Returns to the state of a freshly built exchanger without sending anything.
		/// </summary>
		internal void ReinitialiseStatus()
		{
			_status = Status.INITIAL;
			_startedByRemote = true;
		}

		internal bool StartedByRemote
		{
			get
			{
				return _startedByRemote;
			}
		}

		internal void SendKEXINIT()
		{
			log.Debug("Sending SSH_MSG_KEXINIT");
			SSH2DataWriter re = new SSH2DataWriter();
			re.WritePacketType(PacketType.SSH_MSG_KEXINIT);
			// Sixteen random non-zero bytes fill the cookie field that follows the packet type.
			byte[] IC = new byte[16];
			_param.Random.GetNonZeroBytes(IC);
			re.Write(IC);
			re.Write(FormatKeyExchangeDescription());
			re.Write(FormatHostKeyAlgorithmDescription());
			re.Write(FormatCipherAlgorithmDescription());
			// Cipher, MAC and compression lists are each written twice, once per direction, from
			// the same preferences, so both directions offer identical lists.
			re.Write(FormatCipherAlgorithmDescription());
			re.Write(FormatMACAlgorithmDescription());
			re.Write(FormatMACAlgorithmDescription());
			re.Write(FormatCompressionAlgorithmDescription());
			re.Write(FormatCompressionAlgorithmDescription());
			re.Write(""); // languages_client_to_server
			re.Write(""); // languages_server_to_client
            re.Write(false);	// first_kex_packet_follows, we are client & guessing is false
			re.Write(0);	// for future extension

			// The exact bytes sent are kept alongside _remoteKEXINITPayload before transmission,
			// so they are set by the time any reply is handled.
			_localKEXINITPayload = re.ToByteArray();

			// The method tested here is the one stored by an earlier ProcessKEXINIT. When the peer
			// started and that method was group exchange (SHA-1 or SHA-256), the next expected
			// message is a GEX request; otherwise the peer's KEXINIT is awaited.
			if(_startedByRemote 
                && (_cInfo._keyExchangeMethod == KeyExchangeMethod.DiffieHellmanGroupExchangeSha1
                    || _cInfo._keyExchangeMethod == KeyExchangeMethod.DiffieHellmanGroupExchangeSha256))
			{
				_status = Status.WAIT_KEXDH_GEX_REQUEST;
			}
			else
			{
				_status = Status.WAIT_KEXINIT;
			}

			TransmitPacket(_localKEXINITPayload);
            log.Debug("Sent SSH_MSG_KEXINIT");
		}

		internal void ProcessKEXINIT(SSH2Packet packet)
		{
            log.Debug("Processing SSH_MSG_KEXINIT reply");
			_remoteKEXINITPayload = packet.Data;
			SSH2DataReader re = new SSH2DataReader(_remoteKEXINITPayload);
			// Reads the one-byte packet type together with the 16-byte cookie; only the type byte
			// is checked and the cookie is skipped.
			byte[] type = re.Read(17);	//type:1 Cookie:16
			if(type[0] != (byte)PacketType.SSH_MSG_KEXINIT)
				throw new SSHException(string.Format("Expecting SSH_MSG_KEXINIT but got {0}", type[0]));
			Encoding ASCII = Encoding.ASCII;
            // The name lists are decoded as ASCII; the full peer list is recorded before the
            // decision so it stays available to later code.
            byte[] bH = re.ReadString();
            string kex = ASCII.GetString(bH);
			log.Debug("Remote kex alg=" + kex);
			_cInfo._supportedKEXAlgorithms = kex;
			// The decided method is written to _cInfo, which SendKEXINIT, DeriveKey and DH_PRIME
			// read afterwards.
			_cInfo._keyExchangeMethod = DecideKeyExchangeMethod(kex);
			log.Debug("Decided kex alg= " + _cInfo._keyExchangeMethod.ToString());

            bH = re.ReadString();
            string hk = ASCII.GetString(bH);
			log.Debug("Remote hostkey alg=" + hk);
			_cInfo._supportedHostKeyAlgorithms = hk;
			_cInfo._algorithmForHostKeyVerification = DecideHostKeyAlgorithm(hk);
			log.Debug("Decided hostkey alg= " + _cInfo._algorithmForHostKeyVerification.ToString());
            // Ciphers, MACs, compression and the remaining fields are left to the subclass,
            // reading on from the same position.
            ProcessKEXINITRemainder(ASCII, re);
            log.Debug("Processed SSH_MSG_KEXINIT reply");
		}

		protected void ProcessNEWKEYS(SSH2Packet packet)
		{
            log.Debug("Processing SSH_MSG_NEWKEYS reply");
			try
			{
				byte[] data = packet.Data;
				// A packet of any other type raises SSHException before the wait, so no keys
				// change.
				if(data[0] != (byte)PacketType.SSH_MSG_NEWKEYS)
					throw new SSHException(string.Format("Expecting SSH_MSG_NEWKEYS but got {0}", data[0]));
				// Blocks until the event is set; if it is never set this call never returns.
				_newKeyEvent.WaitOne();		// wait until NEWKEYS is sent
				_newKeyEvent.Close();	// release all waiting thread
				// Taking the lock before RefreshKeys and setting FINISHED afterwards makes the key
				// switch and status change happen together; the finally block unlocks even when
				// RefreshKeys throws.
				LockCommunication();
				RefreshKeys();	// server->client , client->server
				_status = Status.FINISHED;
			}
			finally
			{
				UnlockCommunication();
			}
            log.Debug("Processed SSH_MSG_NEWKEYS reply");
			log.Debug("Negotiated new keys successfully");
		}

        /// <summary>
        /// Returns a new digest object on each call, since a digest holds running state. SHA-1
        /// methods give 20-byte output, the SHA-256 group gives 32, P-384 gives 48, and P-521 and
        /// groups 15 to 18 give 64; any other method throws SSHException.
        /// </summary>
        internal IDigest CreateDigestFromAlgorithm(KeyExchangeMethod kex)
        {
            switch (kex)
            {
                case KeyExchangeMethod.DiffieHellmanGroup1Sha1:
                case KeyExchangeMethod.DiffieHellmanGroup14Sha1:
                case KeyExchangeMethod.DiffieHellmanGroupExchangeSha1:
                    return new Sha1Digest();
                case KeyExchangeMethod.DiffieHellmanGroupExchangeSha256:
                case KeyExchangeMethod.DiffieHellmanGroup14Sha256:
                case KeyExchangeMethod.ECDHsha2Nistp256:
                    return new Sha256Digest();
                case KeyExchangeMethod.ECDHsha2Nistp384:
                    return new Sha384Digest();
                case KeyExchangeMethod.ECDHsha2Nistp521:
                case KeyExchangeMethod.DiffieHellmanGroup15Sha512:
                case KeyExchangeMethod.DiffieHellmanGroup16Sha512:
                case KeyExchangeMethod.DiffieHellmanGroup17Sha512:
                case KeyExchangeMethod.DiffieHellmanGroup18Sha512:
                    return new Sha512Digest();
                default:
                    throw new SSHException("Unknown algorithm  " + kex.ToString());
            }
        }

        protected Org.BouncyCastle.Asn1.X9.X9ECParameters GetCurve(KeyExchangeMethod kex)
        {
            // Only the three NIST ECDH methods have a curve; each maps to the BouncyCastle named
            // curve with the matching size, and other methods throw.
            if (kex == KeyExchangeMethod.ECDHsha2Nistp256)
                return Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-256");
            else if (kex == KeyExchangeMethod.ECDHsha2Nistp384)
                return Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-384");
            else if (kex == KeyExchangeMethod.ECDHsha2Nistp521)
                return Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-521");
            else
                throw new SSHException("Could not find curve for kex method " + kex.ToString());
        }

        protected static AsymmetricCipherKeyPair GenerateKeyPair(ECDomainParameters ecDomain)
        {
            // Builds an ECDH key pair on the given domain with a new SecureRandom per call; the
            // cast assumes BouncyCastle returns an ECKeyPairGenerator for "ECDH".
            Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator gen = (Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator)Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator("ECDH");
            gen.Init(new ECKeyGenerationParameters(ecDomain, new Org.BouncyCastle.Security.SecureRandom()));

            return gen.GenerateKeyPair();
        }

		protected byte[] DeriveKey(BigInteger key, byte[] hash, char ch, int length)
		{
            // Stretches the shared secret into length bytes. Block one is the hash of key, hash,
            // the letter ch and _sessionID; each later block hashes key, hash and every earlier
            // block. Blocks are joined and the last is cut. Example with SHA-1 and length 32:
            // block one gives 20 bytes, too few, so block two is computed and 20 + 12 bytes are
            // copied.
            IDigest digest = CreateDigestFromAlgorithm(_cInfo._keyExchangeMethod);

			byte[] key_byte = new byte[length];
			
			SSH2DataWriter sg = new SSH2DataWriter();
			sg.Write(key);
			sg.Write(hash);
			sg.Write((byte)ch);
			sg.Write(_sessionID);
            byte[] hash_key_chars = SSH2Util.CalcHash(digest, sg.ToByteArray());
			// When a single block is enough, for example 16 bytes from a 32-byte SHA-256 output,
			// only its first length bytes are copied.
			if(hash_key_chars.Length >= length)
			{
				Array.Copy(hash_key_chars, 0, key_byte, 0, length);
				return key_byte;
			}

			// The later blocks omit the letter and _sessionID, using the earlier blocks in their
			// place.
			sg = new SSH2DataWriter();
			sg.Write(key);
			sg.Write(hash);
			sg.Write(hash_key_chars);
			byte[] tmp2 = SSH2Util.CalcHash(digest, sg.ToByteArray());
			if(hash_key_chars.Length + tmp2.Length >= length)
			{
				Array.Copy(hash_key_chars, 0, key_byte, 0, hash_key_chars.Length);
				Array.Copy(tmp2, 0, key_byte, hash_key_chars.Length, length - hash_key_chars.Length);
				return key_byte;
			}

			// Third block, used when two blocks are still shorter than length.
			sg = new SSH2DataWriter();
			sg.Write(key);
			sg.Write(hash);
			sg.Write(hash_key_chars);
			sg.Write(tmp2);
			byte[] tmp3 = SSH2Util.CalcHash(digest, sg.ToByteArray());
			if(hash_key_chars.Length + tmp2.Length + tmp3.Length >= length)
			{
				Array.Copy(hash_key_chars, 0, key_byte, 0, hash_key_chars.Length);
				Array.Copy(tmp2, 0, key_byte, hash_key_chars.Length, tmp2.Length);
				Array.Copy(tmp3, 0, key_byte, hash_key_chars.Length + tmp2.Length, length - (hash_key_chars.Length + tmp2.Length));
				return key_byte;
			}

			// Fourth and last block; with SHA-1 this caps the output at 80 bytes, with SHA-256 at
			// 128.
			sg = new SSH2DataWriter();
			sg.Write(key);
			sg.Write(hash);
			sg.Write(hash_key_chars);
			sg.Write(tmp2);
			sg.Write(tmp3);
			byte[] tmp4 = SSH2Util.CalcHash(digest, sg.ToByteArray());
			if(hash_key_chars.Length + tmp2.Length + tmp3.Length + tmp4.Length >= length)
			{
				Array.Copy(hash_key_chars, 0, key_byte, 0, hash_key_chars.Length);
				Array.Copy(tmp2, 0, key_byte, hash_key_chars.Length, tmp2.Length);
				Array.Copy(tmp3, 0, key_byte, hash_key_chars.Length + tmp2.Length, tmp3.Length);
				Array.Copy(tmp4, 0, key_byte, hash_key_chars.Length + tmp2.Length + tmp3.Length, length - (hash_key_chars.Length + tmp2.Length + tmp3.Length));
				return key_byte;
			}
			// Reached when even four blocks fall short, for example 100 bytes with SHA-1.
			throw new SSHException("necessary key length is too big");			
		}

		protected void CheckAlgorithmSupport(string title, string data, string algorithm_name)
		{
			// Exact, case-sensitive match against each comma-separated entry, with no trimming.
			// Example: data "a,b" and name "b" matches at index 1, which clears kexGuessCorrect; a
			// missing name throws SSHException naming the title.
			string[] algorithms = data.Split(new char[] {','});
			for(int i=0; i<algorithms.Length; i++)
			{
				if(algorithms[i] == algorithm_name)
				{
					if(i>0) kexGuessCorrect = false;
					return;
				}
			}
			throw new SSHException("Server does not support " + algorithm_name + " for " + title);
		}

		// diffie-hellman-group1-sha1, diffie-hellman-group-exchange-sha1
		protected string FormatKeyExchangeDescription()
		{
			// Joins the preferred key exchange method names with commas in preference order; an
			// empty preference list throws SSHException.
			StringBuilder re = new StringBuilder();
			if(_param.PreferableKeyExchangeMethods.Length==0)
				throw new SSHException("No available key exchange method");
			re.Append(SSH2Util.KeyExchangeMethodName(_param.PreferableKeyExchangeMethods[0]));
			for(int i=1; i<_param.PreferableKeyExchangeMethods.Length; i++)
			{
				re.Append(',');
				re.Append(SSH2Util.KeyExchangeMethodName(_param.PreferableKeyExchangeMethods[i]));
			}

			// extension negotiation
			if (GetExtensionNegotiationString().Length > 0){
				// A non-empty extension string is added as one more list entry. Example: methods A
				// and B with extension X give "a,b,x", using each method's SSH2 name.
				re.Append(',').Append(GetExtensionNegotiationString());
			}

			log.Debug("key exchange method=" + re.ToString());
			return re.ToString();
		}


		// ssh-dss, ssh-rsa
		protected string FormatHostKeyAlgorithmDescription()
		{
            // Host key names come from PreferredAvailableAlgorithms, so an override can change the
            // list offered; an empty result throws SSHException.
            PublicKeyAlgorithm[] m_types = PreferredAvailableAlgorithms();
			StringBuilder re = new StringBuilder();
			if(m_types.Length==0)
				throw new SSHException("No available host key algorithms");
			re.Append(SSH2Util.PublicKeyAlgorithmName(m_types[0]));
			for(int i=1; i<m_types.Length; i++)
			{
				re.Append(',');
				re.Append(SSH2Util.PublicKeyAlgorithmName(m_types[i]));
			}

			log.Debug("hostkey algorithms=" + re.ToString());
			return re.ToString();
		}

        /// <summary>
        /// Gets the preferred algorihtms to use, these can
        /// be modified by overrides.
        /// </summary>
        /// <returns></returns>
        protected virtual PublicKeyAlgorithm[] PreferredAvailableAlgorithms() {
            // Default: the host key algorithms from the connection parameters, unchanged and in
            // their order.
            return _param.PreferableHostKeyAlgorithms;
        }

        // aes128-cbc, aes192-cbc, aes256-cbc, 3des-cbc, 
        protected string FormatCipherAlgorithmDescription()
		{
			// Comma-joins the SSH2 names of the preferred ciphers in order; an empty preference
			// list throws SSHException. SendKEXINIT writes the result for both directions.
			StringBuilder re = new StringBuilder();
			if (_param.PreferableCipherAlgorithms.Length == 0)
				throw new SSHException("CipherAlgorithm is not set");
			re.Append(CipherFactory.AlgorithmToSSH2Name(_param.PreferableCipherAlgorithms[0]));
			for(int i=1; i<_param.PreferableCipherAlgorithms.Length; i++)
			{
				re.Append(',');
				re.Append(CipherFactory.AlgorithmToSSH2Name(_param.PreferableCipherAlgorithms[i]));
			}
			if(log.DebugEnabled){
				 log.Debug("ciphers=" + re.ToString());
			}
			return re.ToString();
		}

        protected string FormatCompressionAlgorithmDescription()
        {
            
            // Comma-joins the SSH2 names of the preferred compression algorithms; an empty list
            // throws SSHException.
            StringBuilder re = new StringBuilder();
            if (_param.PreferableCompressionAlgorithms.Length == 0)
                throw new SSHException("CompressionAlgorithm is not set");
            re.Append(CompressionFactory.AlgorithmToSSH2Name(_param.PreferableCompressionAlgorithms[0]));
            for (int i = 1; i < _param.PreferableCompressionAlgorithms.Length; i++)
            {
                re.Append(',');
                re.Append(CompressionFactory.AlgorithmToSSH2Name(_param.PreferableCompressionAlgorithms[i]));
            }
            if (log.DebugEnabled)
            {
                log.Debug("compression algorithms=" + re.ToString());
            }
            return re.ToString();
        }

        // hmac-sha1, hmac-md5, hmac-sha1-96, hmac-md5-96
        protected string FormatMACAlgorithmDescription()
		{
			// Comma-joins the SSH2 names of the preferred MAC algorithms; an empty list throws
			// SSHException.
			StringBuilder re = new StringBuilder();
			if(_param.PreferableMACAlgorithms.Length == 0)
				throw new SSHException("MACAlgorithm is not set");
			re.Append(MACFactory.AlgorithmToSSH2Name(_param.PreferableMACAlgorithms[0]));
			for(int i=1; i<_param.PreferableMACAlgorithms.Length; i++)
			{
				re.Append(',');
				re.Append(MACFactory.AlgorithmToSSH2Name(_param.PreferableMACAlgorithms[i]));
			}
			if(log.DebugEnabled){
				 log.Debug("MACs=" + re.ToString());
			}
			return re.ToString();
		}

        /// <summary>
        /// Chooses the fixed prime for the negotiated fixed-group method. Group 14 serves both its
        /// SHA-1 and SHA-256 forms; group exchange and ECDH methods have no entry here and throw
        /// SSHException.
        /// </summary>
        protected BigInteger DH_PRIME
        {
            get
            {
                if (_cInfo.MethodForKeyExchange == KeyExchangeMethod.DiffieHellmanGroup1Sha1)
                {
                    log.Debug("DH_PRIME_GROUP1");
                    return DH_PRIME_GROUP1;
                }
                else if (_cInfo.MethodForKeyExchange == KeyExchangeMethod.DiffieHellmanGroup14Sha1
                    || _cInfo.MethodForKeyExchange == KeyExchangeMethod.DiffieHellmanGroup14Sha256)
                {
                    log.Debug("DH_PRIME_GROUP14");
                    return DH_PRIME_GROUP14;
                }
                else if (_cInfo.MethodForKeyExchange == KeyExchangeMethod.DiffieHellmanGroup15Sha512)
                {
                    log.Debug("DH_PRIME_GROUP15");
                    return DH_PRIME_GROUP15;
                }
                else if (_cInfo.MethodForKeyExchange == KeyExchangeMethod.DiffieHellmanGroup16Sha512)
                {
                    log.Debug("DH_PRIME_GROUP16");
                    return DH_PRIME_GROUP16;
                }
                else if (_cInfo.MethodForKeyExchange == KeyExchangeMethod.DiffieHellmanGroup17Sha512)
                {
                    log.Debug("DH_PRIME_GROUP17");
                    return DH_PRIME_GROUP17;
                }
                else if (_cInfo.MethodForKeyExchange == KeyExchangeMethod.DiffieHellmanGroup18Sha512)
                {
                    log.Debug("DH_PRIME_GROUP18");
                    return DH_PRIME_GROUP18;
                }
                else
                    throw new SSHException("Unknown key exchange method " + _cInfo.MethodForKeyExchange.ToString());
            }
        }

        ///<summary> safe prime number and primitive root form RFC 2409 section 6.2 and 3.2  static to accelerate</summary>
		protected static BigInteger DH_PRIME_GROUP1
		{
			// The first access parses the hex text into the static field; later accesses, from any
			// instance, return that same object.
			get
			{
				if(_dh_prime_group1==null)
				{
					StringBuilder tmp = new StringBuilder();
					tmp.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1");
					tmp.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
					tmp.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
					tmp.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
					tmp.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381");
					tmp.Append("FFFFFFFFFFFFFFFF");
					_dh_prime_group1 = new BigInteger(tmp.ToString(), 16);
				}
				return _dh_prime_group1;
			}
		}

		///<summary> safe prime number and primitive root form RFC 2409 section 6.2 and 3.2  static to accelerate</summary>
		protected static BigInteger DH_PRIME_GROUP14
		{
			// Built once on first access and cached in the static field shared by every instance.
			get
			{
				if(_dh_prime_group14==null)
				{
					StringBuilder tmp = new StringBuilder();
					tmp.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1");
					tmp.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
					tmp.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
					tmp.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
					tmp.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3D");
					tmp.Append("C2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F");
					tmp.Append("83655D23DCA3AD961C62F356208552BB9ED529077096966D");
					tmp.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B");
					tmp.Append("E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9");
					tmp.Append("DE2BCBF6955817183995497CEA956AE515D2261898FA0510");
					tmp.Append("15728E5A8AACAA68FFFFFFFFFFFFFFFF");
					_dh_prime_group14 = new BigInteger(tmp.ToString(), 16);
				}
				return _dh_prime_group14;
			}
		}

        /// <summary>
        /// Prime for group 15, parsed once from hex on first access and cached in
        /// _dh_prime_group15.
        /// </summary>
        protected static BigInteger DH_PRIME_GROUP15
        {
            get
            {
                if(_dh_prime_group15==null)
                {
                    StringBuilder tmp = new StringBuilder();
				    tmp.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1");
				    tmp.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
				    tmp.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
				    tmp.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
				    tmp.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3D");
				    tmp.Append("C2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F");
				    tmp.Append("83655D23DCA3AD961C62F356208552BB9ED529077096966D");
				    tmp.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B");
				    tmp.Append("E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9");
				    tmp.Append("DE2BCBF6955817183995497CEA956AE515D2261898FA0510");
				    tmp.Append("15728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64");
				    tmp.Append("ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7");
				    tmp.Append("ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6B");
				    tmp.Append("F12FFA06D98A0864D87602733EC86A64521F2B18177B200C");
				    tmp.Append("BBE117577A615D6C770988C0BAD946E208E24FA074E5AB31");
				    tmp.Append("43DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF");
					_dh_prime_group15 = new BigInteger(tmp.ToString(), 16);
				}
				return _dh_prime_group15;
            }
        }

        /// <summary>
        /// Prime for group 16, parsed once from hex on first access and cached in
        /// _dh_prime_group16.
        /// </summary>
        protected static BigInteger DH_PRIME_GROUP16
        {
            get
            {
                if(_dh_prime_group16==null)
                {
                    StringBuilder tmp = new StringBuilder();
				    tmp.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1");
				    tmp.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
				    tmp.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
				    tmp.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
				    tmp.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3D");
				    tmp.Append("C2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F");
				    tmp.Append("83655D23DCA3AD961C62F356208552BB9ED529077096966D");
				    tmp.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B");
				    tmp.Append("E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9");
				    tmp.Append("DE2BCBF6955817183995497CEA956AE515D2261898FA0510");
				    tmp.Append("15728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64");
				    tmp.Append("ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7");
				    tmp.Append("ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6B");
				    tmp.Append("F12FFA06D98A0864D87602733EC86A64521F2B18177B200C");
				    tmp.Append("BBE117577A615D6C770988C0BAD946E208E24FA074E5AB31");
				    tmp.Append("43DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D7");
				    tmp.Append("88719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA");
				    tmp.Append("2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6");
				    tmp.Append("287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED");
				    tmp.Append("1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA9");
				    tmp.Append("93B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199");
				    tmp.Append("FFFFFFFFFFFFFFFF");
					_dh_prime_group16 = new BigInteger(tmp.ToString(), 16);
				}
				return _dh_prime_group16;
            }
        }
        
        /// <summary>
        /// Prime for group 17, parsed once from hex on first access and cached in
        /// _dh_prime_group17; only the chunk widths differ from the other groups.
        /// </summary>
        protected static BigInteger DH_PRIME_GROUP17
        {
            get
            {
                if(_dh_prime_group17==null)
                {
                    StringBuilder tmp = new StringBuilder();
					tmp.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E08");
					tmp.Append("8A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B");
					tmp.Append("302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9");
					tmp.Append("A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE6");
					tmp.Append("49286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8");
					tmp.Append("FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D");
					tmp.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C");
					tmp.Append("180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718");
					tmp.Append("3995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D");
					tmp.Append("04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7D");
					tmp.Append("B3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D226");
					tmp.Append("1AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200C");
					tmp.Append("BBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFC");
					tmp.Append("E0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B26");
					tmp.Append("99C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB");
					tmp.Append("04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2");
					tmp.Append("233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127");
					tmp.Append("D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934028492");
					tmp.Append("36C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406");
					tmp.Append("AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918");
					tmp.Append("DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B33205151");
					tmp.Append("2BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03");
					tmp.Append("F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97F");
					tmp.Append("BEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AA");
					tmp.Append("CC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58B");
					tmp.Append("B7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632");
					tmp.Append("387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E");
					tmp.Append("6DCC4024FFFFFFFFFFFFFFFF");
					_dh_prime_group17 = new BigInteger(tmp.ToString(), 16);
				}
				return _dh_prime_group17;
            }
        }

        /// <summary>
        /// Prime for group 18, parsed once from hex on first access and cached in
        /// _dh_prime_group18.
        /// </summary>
        protected static BigInteger DH_PRIME_GROUP18
        {
            get
            {
                if(_dh_prime_group18==null)
                {
                    StringBuilder tmp = new StringBuilder();
					tmp.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1");
					tmp.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
					tmp.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
					tmp.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
					tmp.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3D");
					tmp.Append("C2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F");
					tmp.Append("83655D23DCA3AD961C62F356208552BB9ED529077096966D");
					tmp.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B");
					tmp.Append("E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9");
					tmp.Append("DE2BCBF6955817183995497CEA956AE515D2261898FA0510");
					tmp.Append("15728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64");
					tmp.Append("ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7");
					tmp.Append("ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6B");
					tmp.Append("F12FFA06D98A0864D87602733EC86A64521F2B18177B200C");
					tmp.Append("BBE117577A615D6C770988C0BAD946E208E24FA074E5AB31");
					tmp.Append("43DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D7");
					tmp.Append("88719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA");
					tmp.Append("2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6");
					tmp.Append("287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED");
					tmp.Append("1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA9");
					tmp.Append("93B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934028492");
					tmp.Append("36C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BD");
					tmp.Append("F8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831");
					tmp.Append("179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1B");
					tmp.Append("DB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF");
					tmp.Append("5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6");
					tmp.Append("D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F3");
					tmp.Append("23A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AA");
					tmp.Append("CC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE328");
					tmp.Append("06A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55C");
					tmp.Append("DA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE");
					tmp.Append("12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E4");
					tmp.Append("38777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300");
					tmp.Append("741FA7BF8AFC47ED2576F6936BA424663AAB639C5AE4F568");
					tmp.Append("3423B4742BF1C978238F16CBE39D652DE3FDB8BEFC848AD9");
					tmp.Append("22222E04A4037C0713EB57A81A23F0C73473FC646CEA306B");
					tmp.Append("4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A");
					tmp.Append("062B3CF5B3A278A66D2A13F83F44F82DDF310EE074AB6A36");
					tmp.Append("4597E899A0255DC164F31CC50846851DF9AB48195DED7EA1");
					tmp.Append("B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F92");
					tmp.Append("4009438B481C6CD7889A002ED5EE382BC9190DA6FC026E47");
					tmp.Append("9558E4475677E9AA9E3050E2765694DFC81F56E880B96E71");
					tmp.Append("60C980DD98EDD3DFFFFFFFFFFFFFFFFF");
					_dh_prime_group18 = new BigInteger(tmp.ToString(), 16);
				}
				return _dh_prime_group18;
            }
        }
	}
}
