/*
 * Drives the client side of an SSH key exchange that concrete subclasses complete. SendKexInit
 * builds and sends a KEXINIT message from the configured algorithm lists. ProcessKexInit parses
 * the peer's KEXINIT, records the chosen key exchange and host key algorithms in the shared
 * KeyExchangeState, and hands the rest of the message to the subclass. ProcessNewKeys then waits
 * on _newKeysEvent before activating keys and always ends the exchange. Helpers pick digests,
 * curves and fixed Diffie-Hellman primes by method, and DeriveKey stretches hash output to a
 * requested key length by chained hashing.
 */
namespace KeyExchange {
    using System;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Text;

    using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
    using EnterpriseDT.Util;
    using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Asn1.Nist;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Asn1.X9;
    using EnterpriseDT.Util.Debug;

    /// <summary>
    /// Subclasses supply packet sending, the algorithm decisions, key activation and the handling
    /// of the KEXINIT fields after the host key list; this base class keeps the protocol state
    /// those steps share.
    /// </summary>
    internal abstract class AbstractKeyExchanger {
        /// <summary>
        /// Defaults to the host key algorithms in the connection options. BuildHostKeyAlgorithmList
        /// calls this instead of the options directly, so an override changes what is advertised.
        /// </summary>
        protected virtual EnterpriseDT.Net.Ssh.Tallelio.SSHC.PublicKeyAlgorithm[] GetHostKeyAlgorithms() {
            return _options.GetHostKeyAlgorithms();
        }

        /// <summary>
        /// Source of the configured algorithm lists and of the random generator used for the
        /// KEXINIT cookie.
        /// </summary>
        protected ConnectionOptions _options;
        /// <summary>
        /// Shared negotiation state: ProcessKexInit writes the chosen algorithms here, and GetHash,
        /// GetDhPrime and DeriveKey read the key exchange method back from it.
        /// </summary>
        protected KeyExchangeState _kexState;
        internal abstract void SendPacket(byte[ ] p0);
        protected byte[ ] _serverKexInitPayload;
        protected byte[ ] _clientKexInitPayload;
        /// <summary>
        /// True after construction and after Reset, false after StartKeyExchange. SendKexInit only
        /// enters WAIT_KEXDH_GEX_REQUEST when this is true.
        /// </summary>
        protected bool _isRequest;
        /// <summary>
        /// Within this class it is set to INITIAL by the constructor, StartKeyExchange and Reset,
        /// to WAIT_KEXINIT or WAIT_KEXDH_GEX_REQUEST by SendKexInit, and to FINISHED by
        /// ProcessNewKeys.
        /// </summary>
        protected AbstractKeyExchanger.Status _status;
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
        }
        /// <summary>
        /// Diffie-Hellman and ECDH working values plus the hash and host key blob, kept as fields
        /// so the subclass steps of one exchange can share them.
        /// </summary>
        protected EnterpriseDT.Util.BigInteger _prime;
        protected EnterpriseDT.Util.BigInteger _generator;
        protected EnterpriseDT.Util.BigInteger _privateExponent;
        protected EnterpriseDT.Util.BigInteger _localPublicValue;
        protected EnterpriseDT.Util.BigInteger _remotePublicValue;
        protected byte[ ] _hash;
        /// <summary>
        /// Passed in by the constructor and appended to the first hash input in DeriveKey.
        /// </summary>
        protected byte[ ] _sessionId;
        protected byte[ ] _hostKeyBlob;
        protected Org.BouncyCastle.Crypto.AsymmetricKeyParameter _ecPrivateKey;
        protected Org.BouncyCastle.Crypto.Parameters.ECDomainParameters _ecDomain;
        protected IBlockCipher _clientCipher;
        protected IBlockCipher _serverCipher;
        protected KeyMaterial _clientKeyMaterial;
        protected KeyMaterial _serverKeyMaterial;
        protected ICompressor _clientCompressor;
        protected ICompressor _serverCompressor;
        /// <summary>
        /// ProcessNewKeys blocks on this until it is signalled and then closes it, so each exchange
        /// that reaches that point needs a new event.
        /// </summary>
        protected ManualResetEvent _newKeysEvent;
        private static EnterpriseDT.Util.Debug.Logger log = EnterpriseDT.Util.Debug.Logger.GetLogger("AbstractKeyExchanger");
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="options">connection options</param>
        /// <param name="kexState">key exchange state</param>
        /// <param name="sessionId">session identifier</param>
        internal AbstractKeyExchanger(ConnectionOptions options, KeyExchangeState kexState, byte[ ] sessionId) {
            // Status starts at INITIAL and _isRequest at true; StartKeyExchange changes both
            // before it sends anything.
            _options = options;
            _kexState = kexState;
            _sessionId = sessionId;
            _status = AbstractKeyExchanger.Status.INITIAL;
            _isRequest = true;
        }

	/// <summary>
	/// The host key algorithm in current use
        /// </summary>
        /// <returns>The host key algorithm in current use</returns>
        [System.Runtime.CompilerServices.SpecialName()]
        internal EnterpriseDT.Net.Ssh.Tallelio.SSHC.PublicKeyAlgorithm GetHostKeyAlgorithm() {
            // Reads the value from the shared key exchange state rather than caching it here, so
            // it reflects the latest ProcessKexInit.
            return _kexState.GetHostKeyAlgorithm();
        }

        [System.Runtime.CompilerServices.SpecialName()]
        internal AbstractKeyExchanger.Status GetStatus() {
            return _status;
        }

        internal static string ServerSigAlgsExtension = "server-sig-algs";

        internal abstract void ActivateNewKeys();
        internal abstract void EndKeyExchange();
        internal abstract void OnKeysActivated();
        /// <summary>
        /// Starts a new key exchange by sending SSH_MSG_KEXINIT.
        /// </summary>
        internal void StartKeyExchange() {
            // Clearing _isRequest first means the SendKexInit call below always leaves the status
            // at WAIT_KEXINIT.
            _isRequest = false;
            _status = AbstractKeyExchanger.Status.INITIAL;
            SendKexInit();
        }
        /// <summary>
        /// Reset request status.
        /// </summary>
        internal void Reset() {
            // Returns to the state set by the constructor without sending anything.
            _status = AbstractKeyExchanger.Status.INITIAL;
            _isRequest = true;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is request.
        /// </summary>
        /// <value><c>true</c> if this instance is request; otherwise, <c>false</c>.</value>
        [System.Runtime.CompilerServices.SpecialName()]
        internal bool IsRequest() {
            return _isRequest;
        }


        /// <summary>
        /// Sends SSH_MSG_KEXINIT.
        /// </summary>
        internal void SendKexInit() {
            // Field order follows the SSH KEXINIT layout: the message type, 16 random cookie
            // bytes, ten name-lists, a boolean and a reserved integer.
            log.Debug("Sending SSH_MSG_KEXINIT");

            Ssh2PacketWriting.PacketWriter writer = new Ssh2PacketWriting.PacketWriter();
            writer.WritePacketType(PacketType.SSH_MSG_KEXINIT);
            // GetNonZeroBytes fills all 16 cookie bytes with values from 1 to 255.
            byte[ ] rnd = new byte[16];
            _options.GetRandom().GetNonZeroBytes(rnd);
            writer.WriteBytes(rnd);
            writer.WriteString(BuildKexAlgorithmList());

            writer.WriteString(BuildHostKeyAlgorithmList());
            // The cipher, MAC and compression lists are each written twice, once per direction, so
            // both directions offer the same choices.
            writer.WriteString(BuildCipherList());
            writer.WriteString(BuildCipherList());
            writer.WriteString(BuildMacList());
            writer.WriteString(BuildMacList());
            writer.WriteString(BuildCompressionList());
            writer.WriteString(BuildCompressionList());
            writer.WriteString("");   //languages client->server    
            writer.WriteString(""); 	 //languages server->client
            // False states that no guessed key exchange packet follows this one.
            writer.WriteBool(false);	//kex_packet_follows
            writer.WriteInt(0);   //reserved for future expansion

            // The exact bytes sent are stored before sending, so later steps can use the same
            // payload that went out.
            _clientKexInitPayload = writer.ToArray();

            // Group exchange methods start in WAIT_KEXDH_GEX_REQUEST, but only when _isRequest is
            // true. For example, after StartKeyExchange the flag is false, so any method,
            // including DiffieHellmanGroupExchangeSha256, gives WAIT_KEXINIT.
            if(_isRequest && (
                            _kexState.KexAlgorithm == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroupExchangeSha1 ||
                            _kexState.KexAlgorithm == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroupExchangeSha256)) {
                _status = AbstractKeyExchanger.Status.WAIT_KEXDH_GEX_REQUEST;
            } else {
                _status = AbstractKeyExchanger.Status.WAIT_KEXINIT;
            }

            // The status has already been updated when this send happens, so if the send throws
            // the status still shows the new expected message.
            SendPacket(_clientKexInitPayload);
            log.Debug("Sent SSH_MSG_KEXINIT");
        }
        /// <summary>
        /// Process the SSH_MSG_KEXINIT packet.
        /// </summary>
        /// <param name="packet">the packet</param>
        internal void ProcessKexInit(IncomingPacket packet) {
            // The whole payload is stored before any checks, so it is already kept even if parsing
            // below throws.
            log.Debug("Processing SSH_MSG_KEXINIT reply");
            _serverKexInitPayload = packet.GetData();

            SSH2DataReader r = new SSH2DataReader(_serverKexInitPayload);
            // Reads 17 bytes, which are the one message type byte and the 16-byte cookie; only the
            // type byte is checked and the cookie is skipped.
            byte[ ] tmp = r.Read(17);
            if(tmp[0] != (byte)PacketType.SSH_MSG_KEXINIT)
                throw new SSHException(string.Format("Expecting SSH_MSG_KEXINIT but got {0}", tmp[0]));

            Encoding aenc = Encoding.ASCII;
            string kex_alg = aenc.GetString(r.ReadString());
            log.Debug("Remote kex alg=" + kex_alg);
            // The raw remote list is kept next to the decision so that both the peer's offer and
            // the outcome can be read from the shared state.
            _kexState.RemoteKexAlgorithmName = kex_alg;

            // The subclass decides from the peer's comma-separated list. The result goes into the
            // shared state that GetHash, GetDhPrime and DeriveKey read later.
            this._kexState.KexAlgorithm = DecideKexAlgorithm(kex_alg);
            log.Debug("Decided kex alg= " + _kexState.KexAlgorithm.ToString());
            string pkalg = aenc.GetString(r.ReadString());
            log.Debug("Remote hostkey alg=" + pkalg);
            _kexState.RemoteHostKeyAlgorithmName = pkalg;

            _kexState.HostKeyAlgorithm = DecideHostKeyAlgorithm(pkalg);
            log.Debug("Decided hostkey alg= " + _kexState.HostKeyAlgorithm.ToString());

            // The reader is now positioned just after the host key list, so the subclass parses
            // the cipher, MAC, compression and later fields from there.
            ProcessRemainingKexInit(aenc, r);
            log.Debug("Processed SSH_MSG_KEXINIT reply");
        }
        protected abstract EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod DecideKexAlgorithm(string p0);
        protected abstract EnterpriseDT.Net.Ssh.Tallelio.SSHC.PublicKeyAlgorithm DecideHostKeyAlgorithm(string p0);
        protected abstract EnterpriseDT.Net.Ssh.Tallelio.SSHC.CipherAlgorithm DecideCipher(string p0);
        protected abstract EnterpriseDT.Net.Ssh.Tallelio.SSHC.CompressionAlgorithm DecideCompression(string p0);
        protected abstract EnterpriseDT.Net.Ssh.Tallelio.SSHC.MACAlgorithm DecideMac(string p0);
        /// <summary>
        /// Its result is appended to the advertised key exchange list whenever it is non-empty.
        /// </summary>
        protected abstract string GetExtraKexNames();
        protected abstract void ProcessRemainingKexInit(Encoding p0, EnterpriseDT.Net.Ssh.Tallelio.SSHCV2.SSH2DataReader p1);

        /// <summary>
        /// Ordering matters here: keys are activated only after _newKeysEvent is signalled, and
        /// OnKeysActivated runs only after ActivateNewKeys. The finally block calls EndKeyExchange
        /// on every path, including a wrong message type, and the last two log lines run only on
        /// success.
        /// </summary>
        protected void ProcessNewKeys(IncomingPacket packet) {
            log.Debug("Processing SSH_MSG_NEWKEYS reply");
            try {
                byte[ ] tmp = packet.GetData();
                // Only the first byte, which is the message type, is inspected; a mismatch throws
                // before the wait, and EndKeyExchange still runs.
                if(tmp[0] != (byte)PacketType.SSH_MSG_NEWKEYS)
                    throw new SSHException(string.Format("Expecting SSH_MSG_NEWKEYS but got {0}", tmp[0]));

                // Blocks the calling thread with no timeout until another party signals the event,
                // then closes it so it cannot be waited on again.
                _newKeysEvent.WaitOne();
                _newKeysEvent.Close();

                ActivateNewKeys();
                OnKeysActivated();

                // FINISHED is set only when activation and the callback have both returned without
                // throwing.
                _status = AbstractKeyExchanger.Status.FINISHED;
            } finally {
                EndKeyExchange();
            }
            log.Debug("Processed SSH_MSG_NEWKEYS reply");
            log.Debug("Negotiated new keys successfully");
        }

        /// <summary>
        /// Maps each key exchange method to a new BouncyCastle digest: SHA-1 for group1,
        /// group14-sha1 and gex-sha1; SHA-256 for gex-sha256, group14-sha256 and nistp256; SHA-384
        /// for nistp384; SHA-512 for nistp521 and groups 15 to 18. Any other method throws. Each
        /// call returns a fresh digest object.
        /// </summary>
        internal IDigest GetHash(EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod a) {
            if(a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup1Sha1 ||
                            a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup14Sha1 ||
                            a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroupExchangeSha1) {
                return new Org.BouncyCastle.Crypto.Digests.Sha1Digest();
            }
            if(a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroupExchangeSha256 ||
                            a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup14Sha256 ||
                            a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.ECDHsha2Nistp256) {
                return new Org.BouncyCastle.Crypto.Digests.Sha256Digest();
            }
            if(a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.ECDHsha2Nistp384) {
                return new Org.BouncyCastle.Crypto.Digests.Sha384Digest();
            }
            if(a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.ECDHsha2Nistp521
                            || a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup15Sha512
                            || a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup16Sha512
                            || a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup17Sha512
                            || a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup18Sha512) {
                return new Org.BouncyCastle.Crypto.Digests.Sha512Digest();
            }
            throw new SSHException("Unknown algorithm  " + a.ToString());
        }

        /// <summary>
        /// Only the three NIST ECDH methods have a curve; they map to BouncyCastle's P-256, P-384
        /// and P-521 named curves, and every other method throws.
        /// </summary>
        protected Org.BouncyCastle.Asn1.X9.X9ECParameters GetCurveParameters(EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod a) {
            if(a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.ECDHsha2Nistp256)
                return Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-256");
            else if(a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.ECDHsha2Nistp384)
                return Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-384");
            else if(a == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.ECDHsha2Nistp521)
                return Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-521");
            else
                throw new SSHException("Could not find curve for kex method " + a.ToString());
        }

        /// <summary>
        /// The generator returned for "ECDH" is cast to ECKeyPairGenerator and seeded with a new
        /// SecureRandom, so every call produces an independent key pair on the given domain.
        /// </summary>
        protected static Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair GenerateEcKeyPair(Org.BouncyCastle.Crypto.Parameters.ECDomainParameters a) {
            Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator b =
                            (Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator)Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator("ECDH");
            b.Init(new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(a, new Org.BouncyCastle.Security.SecureRandom()));
            return b.GenerateKeyPair();
        }

        /// <summary>
        /// Builds d bytes by chained hashing with the digest of the current method. The first block
        /// hashes a, b, the character c as a single byte and _sessionId; each later block hashes a,
        /// b and all blocks so far. At most four blocks are made, and a d longer than their total
        /// throws.
        /// </summary>
        protected byte[ ] DeriveKey(EnterpriseDT.Util.BigInteger a, byte[ ] b, char c, int d) {
            // Only the first d bytes of the joined blocks are copied into this array; the rest of
            // the last block is dropped.
            byte[ ] h0 = new byte[ d ];
            Ssh2PacketWriting.PacketWriter writer = new Ssh2PacketWriting.PacketWriter();
            writer.Write(a);
            writer.WriteBytes(b);
            writer.WriteByte((byte)c);
            writer.WriteBytes(_sessionId);

            IDigest hash = GetHash(_kexState.KexAlgorithm);
            byte[ ] hash_key_chars;
            hash_key_chars = KeyAlgorithms.ComputeHash(hash, writer.ToArray());

            // Example: if the digest gives 32 bytes and d is 32, the first block fills the key and
            // the method returns here.
            if(hash_key_chars.Length >= d) {
                Array.Copy(hash_key_chars, 0, h0, 0, d);
                return h0;
            }

            // Unlike the first input, this one has neither c nor the session id; it is a, b and
            // then the first block.
            writer = new Ssh2PacketWriting.PacketWriter();
            writer.Write(a);
            writer.WriteBytes(b);
            writer.WriteBytes(hash_key_chars);

            byte[ ] k1 = KeyAlgorithms.ComputeHash(hash, writer.ToArray());

            // Example: if each block is 20 bytes, as a SHA-1 digest is, and d is 32, then 20 is
            // less than 32, but 20 + 20 = 40 is at least 32, so 20 bytes of the first block and 12
            // bytes of this one are copied.
            if(hash_key_chars.Length + k1.Length >= d) {
                Array.Copy(hash_key_chars, 0, h0, 0, hash_key_chars.Length);
                Array.Copy(k1, 0, h0, hash_key_chars.Length, d - hash_key_chars.Length);
                return h0;
            }
            writer = new Ssh2PacketWriting.PacketWriter();

            writer.Write(a);
            writer.WriteBytes(b);
            writer.WriteBytes(hash_key_chars);
            writer.WriteBytes(k1);

            byte[ ] k2 = KeyAlgorithms.ComputeHash(hash, writer.ToArray());

            // Third block, used only when two blocks are still shorter than d; only the bytes
            // still needed are copied from it.
            if(hash_key_chars.Length + k1.Length + k2.Length >= d) {
                Array.Copy(hash_key_chars, 0, h0, 0, hash_key_chars.Length);
                Array.Copy(k1, 0, h0, hash_key_chars.Length, k1.Length);
                Array.Copy(k2, 0, h0, hash_key_chars.Length + k1.Length, d - (hash_key_chars.Length + k1.Length));
                return h0;
            }
            writer = new Ssh2PacketWriting.PacketWriter();
            writer.Write(a);
            writer.WriteBytes(b);
            writer.WriteBytes(hash_key_chars);
            writer.WriteBytes(k1);
            writer.WriteBytes(k2);
            byte[ ] k3 = KeyAlgorithms.ComputeHash(hash, writer.ToArray());
            // Fourth and last block. If four blocks are still shorter than d, for example 80 bytes
            // from 20-byte blocks against a d of 96, the method throws instead of hashing again.
            if(hash_key_chars.Length + k1.Length + k2.Length + k3.Length >= d) {
                Array.Copy(hash_key_chars, 0, h0, 0, hash_key_chars.Length);
                Array.Copy(k1, 0, h0, hash_key_chars.Length, k1.Length);
                Array.Copy(k2, 0, h0, hash_key_chars.Length + k1.Length, k2.Length);
                Array.Copy(k3, 0, h0, hash_key_chars.Length + k1.Length + k2.Length, d - (hash_key_chars.Length + k1.Length + k2.Length));
                return h0;
            } else
                throw new SSHException("necessary key length is too big");
        }

        /// <summary>
        /// Starts true and is only ever cleared, by CheckServerSupports, when a matched name is not
        /// the first entry of the peer's list.
        /// </summary>
        protected bool _isFirstChoice = true;
        /// <summary>
        /// Splits b on commas and looks for an exact, case-sensitive match of c; a is used only in
        /// the error message. Example: with b "x,y,z" and c "y", the match is at index 1, so
        /// _isFirstChoice becomes false. With c "w" the method throws.
        /// </summary>
        protected void CheckServerSupports(string a, string b, string c) {
            string[ ] d = b.Split(new char[ ] { ',' });
            for(int i = 0; i < d.Length; ++i)
                if(d[ i ] == c) {
                    if(i > 0)
                        _isFirstChoice = false;
                    return;
                }
            throw new SSHException("Server does not support " + c + " for " + a);
        }

	/// <summary>
        /// Builds the algorithm name list for key exchange packets.
        /// </summary>
        /// <returns>Algorithm name list</returns>
        protected string BuildKexAlgorithmList() {
            // Names follow the order of the configured algorithms, so the first configured method
            // is listed first. An empty configuration throws before anything is appended.
            StringBuilder a = new StringBuilder();

            if(_options.GetKexAlgorithms().Length == 0)
                throw new SSHException("No available key exchange method");

            a.Append(KeyAlgorithms.GetKexAlgorithmName(_options.GetKexAlgorithms()[ 0 ]));
            for(int i = 1; i < _options.GetKexAlgorithms().Length; i++) {
                a.Append(',');
                a.Append(KeyAlgorithms.GetKexAlgorithmName(_options.GetKexAlgorithms()[ i ]));
            }

            // Extra names go after all the configured ones, joined by a comma. GetExtraKexNames is
            // called twice here, once to test the length and once to append.
            if(GetExtraKexNames().Length > 0) {
                a.Append(',').Append(GetExtraKexNames());
            }

            log.Debug("key exchange method=" + a.ToString());
            return a.ToString();
        }

        /// <summary>
        /// Flags for extension info exchange; nothing in this class reads or sets them beyond these
        /// starting values.
        /// </summary>
        protected bool _extInfoSent = false;
        protected bool _extInfoReceived = false;
        /// <summary>
        /// Same comma-joined pattern as the key exchange list, but the source is the virtual
        /// GetHostKeyAlgorithms, and no extra names are appended.
        /// </summary>
        protected string BuildHostKeyAlgorithmList() {
            EnterpriseDT.Net.Ssh.Tallelio.SSHC.PublicKeyAlgorithm[] qR = GetHostKeyAlgorithms();
            StringBuilder b = new StringBuilder();
            if(qR.Length == 0) throw new SSHException("No available host key algorithms");
            b.Append(KeyAlgorithms.GetPublicKeyAlgorithmName(qR[ 0 ]));
            for(int i = 1; i < qR.Length; i++) {
                b.Append(',');
                b.Append(KeyAlgorithms.GetPublicKeyAlgorithmName(qR[ i ]));
            }

            log.Debug("hostkey algorithms=" + b.ToString());
            return b.ToString();
        }
        /// <summary>
        /// Joins the configured cipher names in order and throws when none are configured.
        /// SendKexInit uses one result for each direction.
        /// </summary>
        protected string BuildCipherList() {
            StringBuilder a = new StringBuilder();
            if(_options.GetCiphers().Length == 0) throw new SSHException("CipherAlgorithm is not set");
            a.Append(CipherFactory.GetCipherName(_options.GetCiphers()[ 0 ]));
            for(int i = 1; i < _options.GetCiphers().Length; i++) {
                a.Append(',');
                a.Append(CipherFactory.GetCipherName(_options.GetCiphers()[ i ]));
            }

            if(log.DebugEnabled) {
                log.Debug("ciphers=" + a.ToString());
            }

            return a.ToString();
        }

        /// <summary>
        /// Joins the configured compression names in order and throws when none are configured; the
        /// same list is sent for both directions.
        /// </summary>
        protected string BuildCompressionList() {
            StringBuilder a = new StringBuilder();
            if(_options.GetCompressionAlgorithms().Length == 0) throw new SSHException("CompressionAlgorithm is not set");
            a.Append(CompressionNames.GetName(_options.GetCompressionAlgorithms()[ 0 ]));
            for(int i = 1; i < _options.GetCompressionAlgorithms().Length; i++) {
                a.Append(',');
                a.Append(CompressionNames.GetName(_options.GetCompressionAlgorithms()[ i ]));
            }

            if(log.DebugEnabled) {
                log.Debug("compression algorithms=" + a.ToString());
            }
            return a.ToString();
        }

        /// <summary>
        /// Virtual, so a subclass can replace the advertised MAC list. The default joins the
        /// configured MAC names in order and throws when none are configured.
        /// </summary>
        protected virtual string BuildMacList() {
            StringBuilder a = new StringBuilder();
            if(_options.GetMacAlgorithms().Length == 0) throw new SSHException("MACAlgorithm is not set");
            a.Append(MacNames.GetName(_options.GetMacAlgorithms()[ 0 ]));
            for(int i = 1; i < _options.GetMacAlgorithms().Length; i++) {
                a.Append(',');
                a.Append(MacNames.GetName(_options.GetMacAlgorithms()[ i ]));
            }

            if(log.DebugEnabled) {
                log.Debug("MACs=" + a.ToString());
            }

            return a.ToString();
        }

        /// <summary>
        /// Cache for the group 1 prime, shared by every instance because the field is static, and
        /// filled on first access of DH_PRIME_GROUP1.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger _group1Prime = null;
        [System.Runtime.CompilerServices.SpecialName()]
        protected EnterpriseDT.Util.BigInteger GetDhPrime() {
            // Chooses a fixed prime from the current key exchange method; group14-sha1 and
            // group14-sha256 share one prime. Group exchange and ECDH methods have no entry here
            // and throw.
            if(_kexState.GetKexAlgorithm() == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup1Sha1) {
                log.Debug("DH_PRIME_GROUP1");
                return DH_PRIME_GROUP1;
            } else if(_kexState.GetKexAlgorithm() == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup14Sha1 ||
                            _kexState.GetKexAlgorithm() == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup14Sha256) {
                log.Debug("DH_PRIME_GROUP14");
                return DH_PRIME_GROUP14;
            } else if(_kexState.GetKexAlgorithm() == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup15Sha512) {
                log.Debug("DH_PRIME_GROUP15");
                return DH_PRIME_GROUP15;
            } else if(_kexState.GetKexAlgorithm() == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup16Sha512) {
                log.Debug("DH_PRIME_GROUP16");
                return DH_PRIME_GROUP16;
            } else if(_kexState.GetKexAlgorithm() == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup17Sha512) {
                log.Debug("DH_PRIME_GROUP17");
                return DH_PRIME_GROUP17;
            } else if(_kexState.GetKexAlgorithm() == EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod.DiffieHellmanGroup18Sha512) {
                log.Debug("DH_PRIME_GROUP18");
                return DH_PRIME_GROUP18;

            } else
                throw new SSHException("Unknown key exchange method " + _kexState.GetKexAlgorithm().ToString());
        }


        /// <summary>
        /// Lazily parses the hex text as a base-16 integer on first access and returns the cached
        /// value after that.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger DH_PRIME_GROUP1 {
            get {
                if(_group1Prime == null) {
                    StringBuilder buf = new StringBuilder();
                    buf.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1");
                    buf.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
                    buf.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
                    buf.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
                    buf.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381");
                    buf.Append("FFFFFFFFFFFFFFFF");
                    _group1Prime = new EnterpriseDT.Util.BigInteger(buf.ToString(), 16);
                }

                return _group1Prime;
            }
        }

        /// <summary>
        /// Static cache filled on first access of DH_PRIME_GROUP14, shared by every instance.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger _group14Prime = null;
        /// <summary>
        /// Parses its hex text once, base 16, and returns the cached integer after that; it serves
        /// both group14 methods in GetDhPrime.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger DH_PRIME_GROUP14 {
            get {
                if(_group14Prime == null) {
                    StringBuilder buf = new StringBuilder();
                    buf.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1");
                    buf.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
                    buf.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
                    buf.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
                    buf.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3D");
                    buf.Append("C2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F");
                    buf.Append("83655D23DCA3AD961C62F356208552BB9ED529077096966D");
                    buf.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B");
                    buf.Append("E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9");
                    buf.Append("DE2BCBF6955817183995497CEA956AE515D2261898FA0510");
                    buf.Append("15728E5A8AACAA68FFFFFFFFFFFFFFFF");
                    _group14Prime = new EnterpriseDT.Util.BigInteger(buf.ToString(), 16);
                }

                return _group14Prime;
            }
        }

        /// <summary>
        /// Static cache filled on first access of DH_PRIME_GROUP15.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger _group15Prime = null;
        /// <summary>
        /// Parses its hex text once, base 16, and returns the cached integer after that.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger DH_PRIME_GROUP15 {
            get {
                if(_group15Prime == null) {
                    StringBuilder buf = new StringBuilder();
                    buf.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1");
                    buf.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
                    buf.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
                    buf.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
                    buf.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3D");
                    buf.Append("C2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F");
                    buf.Append("83655D23DCA3AD961C62F356208552BB9ED529077096966D");
                    buf.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B");
                    buf.Append("E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9");
                    buf.Append("DE2BCBF6955817183995497CEA956AE515D2261898FA0510");
                    buf.Append("15728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64");
                    buf.Append("ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7");
                    buf.Append("ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6B");
                    buf.Append("F12FFA06D98A0864D87602733EC86A64521F2B18177B200C");
                    buf.Append("BBE117577A615D6C770988C0BAD946E208E24FA074E5AB31");
                    buf.Append("43DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF");
                    _group15Prime = new EnterpriseDT.Util.BigInteger(buf.ToString(), 16);
                }

                return _group15Prime;
            }
        }

        /// <summary>
        /// Static cache filled on first access of DH_PRIME_GROUP16.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger _group16Prime = null;
        /// <summary>
        /// Parses its hex text once, base 16, and returns the cached integer after that.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger DH_PRIME_GROUP16 {
            get {
                if(_group16Prime == null) {
                    StringBuilder buf = new StringBuilder();
                    buf.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1");
                    buf.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
                    buf.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
                    buf.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
                    buf.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3D");
                    buf.Append("C2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F");
                    buf.Append("83655D23DCA3AD961C62F356208552BB9ED529077096966D");
                    buf.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B");
                    buf.Append("E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9");
                    buf.Append("DE2BCBF6955817183995497CEA956AE515D2261898FA0510");
                    buf.Append("15728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64");
                    buf.Append("ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7");
                    buf.Append("ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6B");
                    buf.Append("F12FFA06D98A0864D87602733EC86A64521F2B18177B200C");
                    buf.Append("BBE117577A615D6C770988C0BAD946E208E24FA074E5AB31");
                    buf.Append("43DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D7");
                    buf.Append("88719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA");
                    buf.Append("2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6");
                    buf.Append("287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED");
                    buf.Append("1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA9");
                    buf.Append("93B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199");
                    buf.Append("FFFFFFFFFFFFFFFF");
                    _group16Prime = new EnterpriseDT.Util.BigInteger(buf.ToString(), 16);
                }

                return _group16Prime;
            }
        }

        /// <summary>
        /// Static cache filled on first access of DH_PRIME_GROUP17.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger _group17Prime = null;

        /// <summary>
        /// Parses its hex text once, base 16, and returns the cached integer after that. The text
        /// is split into longer chunks than the other primes, which has no effect because the
        /// pieces are joined before parsing.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger DH_PRIME_GROUP17 {
            get {
                if(_group17Prime == null) {
                    StringBuilder buf = new StringBuilder();
                    buf.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E08");

                    buf.Append("8A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B");

                    buf.Append("302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9");

                    buf.Append("A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE6");

                    buf.Append("49286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8");

                    buf.Append("FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D");

                    buf.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C");

                    buf.Append("180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718");

                    buf.Append("3995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D");

                    buf.Append("04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7D");

                    buf.Append("B3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D226");

                    buf.Append("1AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200C");

                    buf.Append("BBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFC");

                    buf.Append("E0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B26");

                    buf.Append("99C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB");

                    buf.Append("04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2");

                    buf.Append("233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127");

                    buf.Append("D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934028492");

                    buf.Append("36C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406");

                    buf.Append("AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918");

                    buf.Append("DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B33205151");

                    buf.Append("2BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03");

                    buf.Append("F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97F");

                    buf.Append("BEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AA");

                    buf.Append("CC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58B");

                    buf.Append("B7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632");

                    buf.Append("387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E");

                    buf.Append("6DCC4024FFFFFFFFFFFFFFFF");

                    _group17Prime = new EnterpriseDT.Util.BigInteger(buf.ToString(), 16);
                }

                return _group17Prime;
            }
        }

        /// <summary>
        /// Static cache filled on first access of DH_PRIME_GROUP18.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger _group18Prime = null;
        /// <summary>
        /// Parses its hex text once, base 16, and returns the cached integer after that; GetDhPrime
        /// uses it only for the group18 method.
        /// </summary>
        protected static EnterpriseDT.Util.BigInteger DH_PRIME_GROUP18 {
            get {
                if(_group18Prime == null) {
                    StringBuilder buf = new StringBuilder();
                    buf.Append("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1"); //8192
                    buf.Append("29024E088A67CC74020BBEA63B139B22514A08798E3404DD");
                    buf.Append("EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245");
                    buf.Append("E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED");
                    buf.Append("EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3D");
                    buf.Append("C2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F");
                    buf.Append("83655D23DCA3AD961C62F356208552BB9ED529077096966D");
                    buf.Append("670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B");
                    buf.Append("E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9");
                    buf.Append("DE2BCBF6955817183995497CEA956AE515D2261898FA0510");
                    buf.Append("15728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64");
                    buf.Append("ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7");
                    buf.Append("ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6B");
                    buf.Append("F12FFA06D98A0864D87602733EC86A64521F2B18177B200C");
                    buf.Append("BBE117577A615D6C770988C0BAD946E208E24FA074E5AB31");
                    buf.Append("43DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D7");
                    buf.Append("88719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA");
                    buf.Append("2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6");
                    buf.Append("287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED");
                    buf.Append("1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA9");
                    buf.Append("93B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934028492");
                    buf.Append("36C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BD");
                    buf.Append("F8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831");
                    buf.Append("179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1B");
                    buf.Append("DB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF");
                    buf.Append("5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6");
                    buf.Append("D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F3");
                    buf.Append("23A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AA");
                    buf.Append("CC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE328");
                    buf.Append("06A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55C");
                    buf.Append("DA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE");
                    buf.Append("12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E4");
                    buf.Append("38777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300");
                    buf.Append("741FA7BF8AFC47ED2576F6936BA424663AAB639C5AE4F568");
                    buf.Append("3423B4742BF1C978238F16CBE39D652DE3FDB8BEFC848AD9");
                    buf.Append("22222E04A4037C0713EB57A81A23F0C73473FC646CEA306B");
                    buf.Append("4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A");
                    buf.Append("062B3CF5B3A278A66D2A13F83F44F82DDF310EE074AB6A36");
                    buf.Append("4597E899A0255DC164F31CC50846851DF9AB48195DED7EA1");
                    buf.Append("B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F92");
                    buf.Append("4009438B481C6CD7889A002ED5EE382BC9190DA6FC026E47");
                    buf.Append("9558E4475677E9AA9E3050E2765694DFC81F56E880B96E71");
                    buf.Append("60C980DD98EDD3DFFFFFFFFFFFFFFFFF");
                    _group18Prime = new EnterpriseDT.Util.BigInteger(buf.ToString(), 16);
                }
                return _group18Prime;
            }
        }
    }
}
