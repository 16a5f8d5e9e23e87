/*
 * Declares the internal contracts that the SSH and SFTP code relies on: signature padding and key
 * use, Galois field arithmetic, compression, incremental hashing, block ciphers, key-pair loading,
 * SFTP message framing and a listener for transfer events. Only signatures are given here, so all
 * behaviour comes from the implementing types. ConnectionParams is the one value type, a plain
 * bundle that ITransferListener.ParseConnectionParams returns.
 */
using Org.BouncyCastle.Security;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.PKI;
using System;
using System.Runtime.CompilerServices;

internal interface ISignatureScheme
{
    /// <summary>
    /// SpecialName marks this method as having special meaning to tools and compilers, as on the
    /// other size queries here, but callers still invoke it as an ordinary method.
    /// </summary>
    [SpecialName]
    int PreferredKeyLength();

    byte[] Pad(byte[] data);

    [SpecialName]
    int SignatureLength();

    byte[] Unpad(byte[] data);

    int VerifyDigest(byte[] digest, byte[] signature, byte[] key);

    /// <summary>
    /// The output signature buffer comes before the digest here, while VerifyDigest takes the
    /// digest first. Swapping the two arrays would still compile.
    /// </summary>
    int GenerateSignature(byte[] signature, byte[] digest, byte[] key, SecureRandom random);

    void SetKey(byte[] publicKey, byte[] privateKey, SecureRandom random);

    [SpecialName]
    int InputBlockSize();

    [SpecialName]
    int OutputBlockSize();
}

/// <summary>
/// Because this is a struct, a returned value is copied, so changing a field on the caller's copy
/// leaves the listener's copy unchanged.
/// </summary>
internal struct ConnectionParams
{
    public bool IsEnabled;

    public ChannelReceiver Address;

    public int Port;

    public string Host;
}

internal interface IGaloisField
{
    void ComputeTables(int degree, int[] exponents, ushort[] logTable, ushort[] expTable, ushort[] inverseTable, uint[] wideTable);

    /// <summary>
    /// Takes the same inputs as ComputeTables except for the inverse table.
    /// </summary>
    void ComputeShortTables(int degree, int[] exponents, ushort[] logTable, ushort[] expTable, uint[] wideTable);

    ushort Multiply(ushort left, ushort right);

    ushort Invert(ushort value);

    ushort Square(ushort value);

    ushort Add(ushort left, ushort right);

    uint MultiplyWide(ushort left, ushort right);

    ushort Reduce(uint value);

    ushort Normalize(ushort value);

    uint Expand(ushort value);
}

internal interface IMaskProvider
{
    ulong ComputeMask(int index, int offset, int length);
}

internal interface ICompressor
{
    void Init(CompressionType type, int level);

    byte[] Compress(byte[] data);

    byte[] Decompress(byte[] data);
}

internal interface IIncrementalHasher : IChannelBase
{
    /// <summary>
    /// Takes length bytes starting at offset, so callers can feed data in pieces from a larger
    /// buffer.
    /// </summary>
    void Update(byte[] buffer, int offset, int length);
}

internal interface IKeyPairSource
{
    KeyPair GetKeyPair(byte[] keyData, string passphrase);
}

internal interface ITransferListener
{
    void OnMessage(bool incoming, byte[] data);

    void OnPacket(byte[] data);

    void OnChannelData(byte type, byte[] data);

    void OnError(Exception error, string message);

    void OnStatus(int code, string message);

    string[] ExpandPaths(string[] paths);

    ConnectionParams ParseConnectionParams(string host, int port, string user, int timeout);

    void ApplyOptions(ChannelReceiver receiver, ChannelMessageInfo info);
}

internal interface ISequenceReader
{
    int Count { get; }

    SequenceItem Get();
}

internal interface IStatusReporter : IChannelBase
{
    void Notify(string message);
}

internal interface IBlockCipher
{
    void Encrypt(byte[] input, int inputOffset, int length, byte[] output, int outputOffset);

    void Decrypt(byte[] input, int inputOffset, int length, byte[] output, int outputOffset);

    int BlockSize { get; }
}

internal interface ISftpMessageChannel
{
    SFTPMessage ReadMessage(byte[] data);

    /// <summary>
    /// Reads from a slice of a larger buffer, while the single-array overload takes the whole
    /// array.
    /// </summary>
    SFTPMessage ReadMessage(byte[] data, int offset, int length);

    void WriteMessage(SFTPMessage message);
}
