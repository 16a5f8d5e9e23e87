namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
	using EnterpriseDT.Util;

	/// <summary>
	/// Message will retrieve the file attributes of an open file
	/// </summary>
	internal class SshFxpFStat : SFTPMessage 
    {
		/// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_FSTAT"; }
        }

        /// <summary>
		/// Gets handle of the open SFTP file
        /// </summary>
        internal byte[] Handle
        {
            get { return handle; }
        }
        private byte[] handle;

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
        /// <param name="handle">the handle of the open SFTP file</param>
        public SshFxpFStat(uint requestId, byte[] handle)
			: base(SSH_FXP_FSTAT)
        {
			RequestID = requestId;
			// The array is stored by reference. A null handle makes ToByteArray and ToString
			// throw.
			this.handle = handle;
        }

        /// <summary>
		/// Receiving constructor which extracts all message data from the 
		/// <code>reader</code> argument. The byte-length of the message is sent 
		/// in <code>length</code>. The length should include the type field, 
		/// so 1 is added to this field in the constructor when initializing
		/// the super-class.
		/// </summary>
		/// <param name="reader">source containing the message data</param>
		/// <param name="length">length of the data payload</param>
		public SshFxpFStat(SSHDataReader reader, int length)
			: base(SSH_FXP_FSTAT, length)
        {
			RequestID = reader.ReadUInt32();
			// The handle is opaque bytes from an earlier open and is never decoded as text.
			handle = reader.ReadString();
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
			SSH2DataWriter writer = new SSH2DataWriter();
            // 9 covers the type byte, the request ID and the 4-byte handle length. The prefix
            // leaves out its own four bytes, so an 8-byte handle gives 17.
            writer.Write(9 + handle.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
            writer.WriteAsString(handle);
			return writer.ToByteArray();
		}

        /// <summary>
        /// Generate a diagnostic String
        /// </summary>
        /// <returns>diagonostic</returns>
        public override string ToString() 
        {
			StringBuilder str = new StringBuilder(base.ToString());
			str.Append(Environment.NewLine).Append("handle=" 
                    + HexUtils.ToHex(handle));
			return str.ToString();
		}
        
    }//SshFxpFStat
}
