namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

	/// <summary>
	/// Message retrieves the attirubutes of a file, with symbolic links not followed
	/// </summary>

    /*
     * SSH_FXP_LSTAT request; SSH_FXP_LSTAT is just like SSH_FXP_STAT,
     * except that it does not follow symbolic links.
     */
	internal class SshFxpLStat : SFTPMessage 
    {
        /// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_LSTAT"; }
        }

        /// <summary>
		/// Gets path of the SFTP file
        /// </summary>
        internal string Path
        {
            get { return path; }
        }
        private string path;
	
		/// <summary>
		/// Sending constructor 
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
        /// <param name="path">the path of the SFTP file</param>
        internal SshFxpLStat(uint requestId, string path)
			: base(SSH_FXP_LSTAT)
        {
			RequestID = requestId;
			this.path = path;
        }

		/// <summary>
		/// Receiving constructor 
		/// </summary>
		/// <param name="reader">source containing the message data</param>
		/// <param name="length">length of the data payload</param>
		internal SshFxpLStat(SSHDataReader reader, int length)
			: base(SSH_FXP_LSTAT, length)
        {
			RequestID = reader.ReadUInt32();
			// The path is always decoded as UTF-8 here, whatever encoding SshFxpMkDir is given.
			path = Encoding.UTF8.GetString(reader.ReadString());
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
		internal override byte[] ToByteArray() 
        {
			SSH2DataWriter writer = new SSH2DataWriter();
            // The length must come from the encoded bytes, not from path.Length, since non-ASCII
            // characters take several UTF-8 bytes. A 10-byte path gives 19. A null path throws.
            byte[] pathb = Encoding.UTF8.GetBytes(path);
            // msg len + type length + request id length + path length + 4
            // for encoding the string size
			writer.Write(
					1 + 4 + (4 + pathb.Length));
			writer.Write(MessageType);
			writer.Write(RequestID);
            writer.WriteAsString(pathb);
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
			return str.ToString();
		}                    
    }
}
