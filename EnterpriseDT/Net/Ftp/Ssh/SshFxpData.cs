namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
	using EnterpriseDT.Util;

	/// <summary>
	/// Message containing data read from a SFTP file.
	/// </summary>
	internal class SshFxpData : SFTPMessage 
    {
        
		/// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_DATA"; }
        }

        /// <summary>
		/// Data buffer containing data read from file.
		/// </summary>
        internal byte[] DataBuffer
        {
            get { return data; }
        }
        private byte[] data;

        /// <summary>
		/// Length of valid data in the buffer.
		/// </summary>
        internal int DataLength
        {
            get { return dataLength; }
        }
        private int dataLength = 0;

        /// <summary>
		/// Sending constructor which stores the data payload in the 
		/// supplied buffer. The data payload is copied into a buffer.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="data">data sent</param>
		/// <param name="length">length of valid data in <code>data</code></param>
        public SshFxpData(uint requestId, byte[] data, int length)
			: base(SSH_FXP_DATA)
        {
			RequestID = requestId;
			// The caller's array is kept by reference, not copied, so its contents must not change
			// before ToByteArray runs. Only the first length bytes of it are sent.
			this.data = data;
			dataLength = length;
        }

        /// <summary>
		/// Receiving constructor which extracts all message data from the 
		/// <code>reader</code> argument. The byte-length of the message is 
		/// sent in <code>length</code>. The length should include the 
		/// type field, so 1 is added to this field in the constructor when 
		/// initializing
		/// the super-class.
		/// </summary>
		/// <param name="reader">source containing the message data</param>
		/// <param name="length">length of the data payload</param>
		public SshFxpData(SSHDataReader reader, int length)
			: base(SSH_FXP_DATA, length)
        {
			RequestID = reader.ReadUInt32();
			data = reader.ReadString();
			// On receipt the whole string is valid data, so the valid length is the array length.
			dataLength = data.Length;
        }

        /// <summary>
        /// 4 bytes of message length, 1 type byte, 4 bytes of request ID and 4 bytes of data
        /// length.
        /// </summary>
        private const int HEADER_LEN = 13;   // header plus lengths

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
            // copy everything in byte array. Not the most efficient
            // way, but cannot use SSH2DataWriter to append all that
            // quickly the raw data. 
            byte[] msg = new byte[HEADER_LEN+dataLength];
            int index = 0;
            // The prefix leaves out its own 4 bytes. With 100 data bytes the array is 113 bytes
            // and the length field holds 109.
            int len = dataLength + HEADER_LEN - 4;
            SSHUtil.WriteIntToByteArray(msg, index, len);
            
            // write type ane request id
            index += 4;
            msg[index++] = MessageType;
            SSHUtil.WriteIntToByteArray(msg, index, RequestID);

            // copy data length and data
            index += 4;
            SSHUtil.WriteIntToByteArray(msg, index, dataLength);
            index += 4;
            // Throws if data holds fewer than dataLength bytes.
            Buffer.BlockCopy(data, 0, msg, index, dataLength); 
			return msg;
		}

        /// <summary>
        /// Generate a diagnostic String
        /// </summary>
        /// <returns>diagonostic</returns>
        public override string ToString() 
        {
			StringBuilder str = new StringBuilder(base.ToString());
			str.Append(Environment.NewLine).Append("datalen="
                    + dataLength);
			return str.ToString();
		}
        
    }
}
