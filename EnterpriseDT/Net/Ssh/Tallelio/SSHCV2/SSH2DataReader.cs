/*
 * Reads SSH2 fields from a byte image through the base reader, mirroring SSH2DataWriter's formats.
 */
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2
{
	public class SSH2DataReader : SSHDataReader
	{
		public SSH2DataReader(byte[] image)
			: base(image)
		{
		}

		public SSH2DataReader(byte[] image, int offset, int length)
			: base(image, offset, length)
		{
		}

		public BigInteger ReadBigIntWithBits()
		{
			int nBits = ReadInt32();
			// Rounds the bit count up to whole bytes, so 9 bits reads (9+7)/8 = 2 bytes.
			int nBytes = ((nBits + 7) / 8);
			byte[] bytes = Read(nBytes);
			return new BigInteger(bytes);
		}

		public override BigInteger ReadMPInt()
		{
			// Any zero pad byte added by the writer stays in the bytes passed to the BigInteger
			// constructor.
			byte[] bytes = ReadString();
			return new BigInteger(bytes);
		}

		public PacketType ReadPacketType()
		{
			return (PacketType)ReadByte();
		}
	}
}
