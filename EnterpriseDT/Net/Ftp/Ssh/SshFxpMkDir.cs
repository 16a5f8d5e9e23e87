namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

	/// <summary>
	/// Message sent to the server to create a new directory.
	/// </summary>
	internal class SshFxpMkDir : SFTPMessage 
    {
		/// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_MKDIR"; }
        }

        /// <summary>
		/// The name of the directory to create.
		/// </summary>
        internal string Path
        {
            get { return path; }
        }
        private string path;

	    /// <summary>
		/// Attributes describing the directory
		/// </summary>
        internal SFTPFileAttributes Attributes
        {
            get { return attrs; }
        }
        private SFTPFileAttributes attrs;

        /// <summary>
        /// This encoding is used to encode the path when sending and to decode it when receiving. A
        /// null encoding makes either step throw.
        /// </summary>
        private Encoding encoding;

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="path">the name of the directory to create</param>
		/// <param name="attrs">directory attributes</param>
		/// <param name="encoding">encoding of the path</param>
        public SshFxpMkDir(uint requestId, string path,
			SFTPFileAttributes attrs, Encoding encoding)
			: base(SSH_FXP_MKDIR)
        {
			RequestID = requestId;
			this.path = path;
            this.attrs = attrs;
            this.encoding = encoding;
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
        /// <param name="encoding">encoding of the path</param>
		internal SshFxpMkDir(SSHDataReader reader, int length, 
                            Encoding encoding)
			: base(SSH_FXP_MKDIR, length)
        {
			RequestID = reader.ReadUInt32();
            this.encoding = encoding;
			// The path is read before the attributes, in wire order. The attributes follow with no
			// length prefix and are parsed straight from the reader.
			path = encoding.GetString(reader.ReadString());
            attrs = new SFTPFileAttributes(reader);
        }

		/// <summary>
		/// Receiving constructor which extracts all message data from the 
		/// <code>reader</code> argument. The byte-length of the message is sent 
		/// in <code>length</code>. The length should include the type field, 
		/// so 1 is added to this field in the constructor when initializing
		/// the super-class. Assumes UTF8 character encoding.
		/// </summary>
		/// <param name="reader">source containing the message data</param>
		/// <param name="length">length of the data payload</param>
		internal SshFxpMkDir(SSHDataReader reader, int length)
			: this(reader, length, Encoding.UTF8) { }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
			SSH2DataWriter writer = new SSH2DataWriter();
            // The path is encoded with the message's own encoding, so its byte count can differ
            // from path.Length. The prefix must use the encoded length.
            byte[] pathBytes = encoding.GetBytes(path);
            byte[] attrBytes = attrs.ToByteArray();
            // The type byte, request ID, 4-byte path length, path bytes and raw attributes. A
            // 7-byte path with 12 attribute bytes gives 1 + 4 + 4 + 7 + 12 = 28.
            writer.Write(1 + 4 + 4 + pathBytes.Length 
                         + attrBytes.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
            writer.WriteAsString(pathBytes);
            // The attributes are appended after the path with no length of their own.
            writer.Write(attrBytes);
			return writer.ToByteArray();
		}

        /// <summary>
        /// Generate a diagnostic String
        /// </summary>
        /// <returns>diagonostic</returns>
        public override string ToString() 
        {
			StringBuilder str = new StringBuilder(base.ToString());
			str.Append(Environment.NewLine).Append("path=" + path);
            str.Append(Environment.NewLine).Append("attributes=" 
                   + attrs.ToString());
			return str.ToString();
		}
        
    }
}
