namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2
{
	/// <summary>
	/// One received packet's payload: the message type, then the message's fields
	/// </summary>
	internal class SSH2Packet
	{
		private byte[] _data;

		internal SSH2Packet(byte[] data)
		{
			_data = data;
		}

		internal byte[] Data
		{
			get { return _data; }
		}

		internal byte Type
		{
			get { return _data.Length > 0 ? _data[0] : (byte)0; }
		}
	}
}
