namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

	/// <summary>
	/// Base class for extended messages from server to client
	/// </summary>
	internal class SshFxpExtendedReply : SFTPMessage 
    {
        /// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_EXTENDED_REPLY"; }
        }

        /// <summary>
		/// Remaining data to be processed by subclasses
		/// </summary>
        internal SSHDataReader Remainder
        {
            get { return remainder; }
        }
        private SSHDataReader remainder;

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
        public SshFxpExtendedReply(uint requestId)
			: base(SSH_FXP_EXTENDED_REPLY)
        {
			RequestID = requestId;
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
		public SshFxpExtendedReply(SSHDataReader reader, int length)
			: base(SSH_FXP_EXTENDED_REPLY, length)
        {
			RequestID = reader.ReadUInt32();
			// The reader is kept positioned just after the request ID, with the remaining fields
			// unread. Subclasses read from this same reader, and each read advances it.
			remainder = reader;
        }

    }//SshFxpExtendedReply
    
    /// <summary>
    /// Carries the text result of an admin request.
    /// </summary>
    internal class SshFxpExtendedAdminReply : SshFxpExtendedReply
    {
        /// <summary>
		/// Reply string
		/// </summary>
        internal string Reply
        {
            get { return reply; }
        }
        private string reply;

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="reply">reply string</param>
        public SshFxpExtendedAdminReply(uint requestId, string reply)
			: base(SSH_FXP_EXTENDED_REPLY)
        {
			RequestID = requestId;
            this.reply = reply;
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
			SSH2DataWriter writer = new SSH2DataWriter();
            // The reply is encoded before sizing so that the prefix matches the bytes written. A
            // null reply makes this throw.
            byte[] val = Encoding.UTF8.GetBytes(reply);
			// The type byte and request ID come first, then the reply as a 4-byte length plus its
			// bytes. A 12-byte reply gives 1 + 4 + 4 + 12 = 21.
			writer.Write(1 + 4 + 4 + val.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
            writer.WriteAsString(val);
			return writer.ToByteArray();
        }

    }//SshFxpExtendedAdminReply

    internal class SshFxpExtendedIdentityReply : SshFxpExtendedReply
    {
		/// <summary>
        /// Get/set the message identity information
        /// </summary>
        internal SoftwareIdentity Identity
        {
            get { return identity; }
            set { identity = value; }
        }
            
        /// <summary>
        /// Client's identity information
        /// </summary>
        private SoftwareIdentity identity;

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="identity">identity information</param>
        public SshFxpExtendedIdentityReply(uint requestId, 
                                           SoftwareIdentity identity)
			: base(SSH_FXP_EXTENDED_REPLY)
        {
			RequestID = requestId;
            this.Identity = identity;
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
            // A reply carries no request name, so null takes the place where the request passes
            // ExtendedRequest.
            return Identity.ToByteArray(null, MessageType, RequestID);
        }

    }//SshFxpExtendedIdentityReply

    /// <summary>
    /// Carries the CRC the server computed for a requested byte range.
    /// </summary>
    internal class SshFxpExtendedCrcReply : SshFxpExtendedReply
    {
        /// <summary>
		/// CRC value
		/// </summary>
        internal uint Crc
        {
            get { return crc; }
        }
        private uint crc;

        /// <summary>
		/// Sending constructor which sends the supplied crc.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="crc">the CRC sent</param>
        public SshFxpExtendedCrcReply(uint requestId, uint crc)
			: base(SSH_FXP_EXTENDED_REPLY)
        {
			RequestID = requestId;
            this.crc = crc;
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
			SSH2DataWriter writer = new SSH2DataWriter();
			// The total is always 9: the type byte, the request ID and the 4-byte CRC.
			writer.Write(1 + 4 + 4); 
			writer.Write(MessageType);
			writer.Write(RequestID);
			writer.Write(crc);
			return writer.ToByteArray();
        }
        
    }//SshFxpExtendedCrcReply
    
}
