/*
 * Writes SSH2 fields through the base writer: multi-precision integers with sign padding, integers
 * prefixed by their bit count, and single packet-type bytes.
 */
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2
{
	public class SSH2DataWriter : EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataWriter
	{
		public SSH2DataWriter() 
			: base()
		{
		}

		public SSH2DataWriter(int capacity)
			: base(capacity + 10)
		{
		}

		public override void Write(BigInteger bi)
		{
			byte[] bytes = bi.getBytes();
			int nTotal = bytes.Length;
			// write the leading zero
			if(bytes[0] > 0x7f) {
				Write(nTotal+1);
				Write((byte)0);
			} else 
				Write(nTotal);
			Write(bytes);
		}

		public void WriteBigIntegerBits(BigInteger bi)
		{
			// This bit-count prefix is what ReadBigIntWithBits expects.
			Write(bi.bitCount());
			Write(bi.getBytes());
		}
		public void WritePacketType(PacketType type)
		{
			Write((byte)type);
		}
	}
}
