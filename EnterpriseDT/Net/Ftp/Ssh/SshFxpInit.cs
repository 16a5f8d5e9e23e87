namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

	/// <summary>
	/// Message sent from client to server on startup. Contains
	/// the client's version so that the server can determine
	/// if there is compatibility.
	/// </summary>
	internal class SshFxpInit : SFTPMessage 
    {
		/// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_INIT"; }
        }

        /// <summary>
		/// The client's version
        /// </summary>
        internal int Version
        {
            get { return version; }
        }
        private int version;

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
			SSH2DataWriter writer = new SSH2DataWriter();
			// Init carries no request ID. The prefix counts only the type byte and the 4-byte
			// version, so it is always 5.
			writer.Write(1 + 4); //msg len + type length
			writer.Write(SSH_FXP_INIT);			
			// The version is written as a 32-bit integer and read back with ReadInt32, so both
			// sides must keep the same width.
			writer.Write(version);
			
			return writer.ToByteArray();
		}

		/// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="version">version of the client</param>
		public SshFxpInit(int version) 
            : base(SSH_FXP_INIT)
        {
			this.version = version;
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
		internal SshFxpInit(SSHDataReader reader, int length)
            : base(SSH_FXP_INIT, length)
        {
			// Unlike the other messages, no request ID comes before the version.
			version = reader.ReadInt32();
		}

        /// <summary>
        /// Generate a diagnostic String
        /// </summary>
        /// <returns>diagonostic</returns>
        public override string ToString() 
        {
			StringBuilder str = new StringBuilder(base.ToString());
			str.Append(Environment.NewLine).Append("version=" + version);
			return str.ToString();
		}
        
    }
}
