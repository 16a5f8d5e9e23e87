namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

	/// <summary>
	/// Message sent from server holding file attribute info
	/// </summary>
	internal class SshFxpAttrs : SFTPMessage
    {
		/// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_ATTRS"; }
        }

        /// <summary>
		/// Attributes holding information relevant to a SFTP file.
		/// </summary>
        internal SFTPFileAttributes Attributes
        {
            get { return attrs; }
        }
        private SFTPFileAttributes attrs;

        /// <summary>
		/// Receiving constructor which extracts all message data from the 
		/// <code>reader</code> argument. The byte-length of the message is sent 
		/// in <code>length</code>. The length should include the type field, 
		/// so 1 is added to this field in the constructor when initializing
		/// the super-class.
		/// </summary>
		/// <param name="reader">source containing the message data</param>
		/// <param name="length">length of the data payload</param>
		public SshFxpAttrs(SSHDataReader reader, int length)
			: base(SSH_FXP_ATTRS, length)
        {
			// Fields are read in wire order. The request ID comes first and the attributes follow
			// it directly.
			RequestID = reader.ReadUInt32();
			attrs = new SFTPFileAttributes(reader);
        }

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="attrs">file attributes</param>
        public SshFxpAttrs(uint requestId, SFTPFileAttributes attrs)
			: base(SSH_FXP_ATTRS)
        {
			RequestID = requestId;
			this.attrs = attrs;
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
			byte[] attrBuf = attrs.ToByteArray();
			
			// For 20 attribute bytes the prefix is 1 + 4 + 20 = 25. The prefix counts only the
			// bytes after it, so its own four bytes are left out.
			SSH2DataWriter writer = new SSH2DataWriter();
			// type length + request id length + attributes length
			writer.Write(
					1 + 4 + attrBuf.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
			// The attributes are appended raw, with no length of their own. The receiving
			// constructor matches this by parsing them straight from the reader after the request
			// ID.
			writer.Write(attrBuf);
			return writer.ToByteArray();
		}

        /// <summary>
        /// Generate a diagnostic String
        /// </summary>
        /// <returns>diagonostic</returns>
        public override string ToString() 
        {
			StringBuilder str = new StringBuilder(base.ToString());
			str.Append(Environment.NewLine).Append("attributes=" 
                    + attrs.ToString());
			return str.ToString();
		}
        
    }//SshFxpAttrs
}
