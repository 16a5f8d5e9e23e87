using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;

namespace Ssh2PacketWriting
{
	internal class PacketWriter : global::Ssh.Packets.PacketWriter
	{
		public PacketWriter() 
			: base()
		{
		}

		public PacketWriter(int capacity)
			: base(capacity + 10)
		{
		}

		public override void Write(BigInteger bi)
		{
			byte[] bytes = bi.getBytes();
			int nTotal = bytes.Length;
			// write the leading zero
			if(bytes[0] > 0x7f) {
				// A top byte above 0x7f would read as negative, so a zero byte is prepended and
				// counted: 0x80 is written with length 2.
				WriteInt(nTotal+1);
				WriteByte((byte)0);
			} else 
				WriteInt(nTotal);
			WriteBytes(bytes);
		}

		public void WriteBigIntegerBits(BigInteger bi)
		{
			WriteInt(bi.bitCount());
			WriteBytes(bi.getBytes());
		}
		public void WritePacketType(PacketType type)
		{
			WriteByte((byte)type);
		}
	}
}
