namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
	using EnterpriseDT.Util;

	/// <summary>
	/// Message returning a handle to an open file or directory.
	/// </summary>
	internal class SshFxpHandle : SFTPMessage 
    {
		/// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_HANDLE"; }
        }

        /// <summary>
		/// Handle that is being returned
		/// </summary>
        internal byte[] Handle
        {
            get { return handle; }
        }
        private byte[] handle;

        /// <summary>
		/// Receiving constructor which extracts all message data from the 
		/// <code>reader</code> argument. The byte-length of the message is sent 
		/// in <code>length</code>. The length should include the type field, 
		/// so 1 is added to this field in the constructor when initializing
		/// the super-class.
		/// </summary>
		/// <param name="reader">source containing the message data</param>
		/// <param name="length">length of the data payload</param>
		public SshFxpHandle(SSHDataReader reader, int length)
			: base(SSH_FXP_HANDLE, length)
        {
			RequestID = reader.ReadUInt32();
			// The handle bytes come from the server and are kept exactly as received, never
			// decoded as text.
			handle = reader.ReadString();
        }

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="handle">the handle being returned</param>
        public SshFxpHandle(uint requestId, byte[] handle)
			: base(SSH_FXP_HANDLE)
        {
			RequestID = requestId;
			this.handle = handle;
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
            SSH2DataWriter writer = new SSH2DataWriter();
			// 1 type byte, 4 bytes of request ID, 4 bytes of handle length, then the handle
			// itself. A 4-byte handle gives 13.
			writer.Write(9 + handle.Length);
			// The type constant is written directly here, so it must agree with the type passed to
			// the base constructor.
			writer.Write(SSH_FXP_HANDLE);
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
        
    }
}
