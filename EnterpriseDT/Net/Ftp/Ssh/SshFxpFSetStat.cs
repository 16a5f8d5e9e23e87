namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
	using EnterpriseDT.Util;

	/// <summary>
	/// Message will set the attribute of a file
	/// </summary>
	internal class SshFxpFSetStat : SFTPMessage 
    {
		/// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_FSETSTAT"; }
        }

        /// <summary>
		/// Gets the handle of the open SFTP file
        /// </summary>
        internal byte[] Handle
        {
            get { return handle; }
        }
        private byte[] handle;

        /// <summary>
		/// Gets the attribute value to update
        /// </summary>
        internal SFTPFileAttributes Attributes
        {
            get { return attrs; }
        }
        private SFTPFileAttributes attrs;

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
        /// <param name="handle">the handle of the open SFTP file</param>
        /// <param name="attrs">the attribute value to set</param>
        public SshFxpFSetStat(uint requestId, byte[] handle, 
                SFTPFileAttributes attrs)
			: base(SSH_FXP_FSETSTAT)
        {
			RequestID = requestId;
			this.handle = handle;
            // The handle and attributes are stored by reference. A null for either one makes
            // ToByteArray and ToString throw.
            this.attrs = attrs;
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
		internal SshFxpFSetStat(SSHDataReader reader, int length)
			: base(SSH_FXP_FSETSTAT, length)
        {
			RequestID = reader.ReadUInt32();
			// The handle is read as a length-prefixed string and kept opaque. The attributes
			// follow directly and are parsed straight from the reader.
			handle = reader.ReadString();
			attrs = new SFTPFileAttributes(reader);
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
            // The attributes are serialized first so their size is known before the prefix is
            // written.
            byte[] attrBuf = attrs.ToByteArray();
			SSH2DataWriter writer = new SSH2DataWriter();
			
			writer.Write(1 + 4 /* type field + request id*/
					+ 4 + handle.Length /* handle len + handle */
					+ attrBuf.Length /* attributes */
					);
			writer.Write(MessageType);
			writer.Write(RequestID);
            // The handle goes out as a length-prefixed string, while the attributes are appended
            // raw with no length. This matches the field order of the receiving constructor.
            writer.WriteAsString(handle);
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
			str.Append(Environment.NewLine).Append("handle=" 
                    + HexUtils.ToHex(handle));
			str.Append(Environment.NewLine).Append("attributes=" 
                    + attrs.ToString());
			return str.ToString();
		}
       
    }//ShfxpFSetStat
}
