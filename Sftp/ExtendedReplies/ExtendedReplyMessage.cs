using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace Sftp.ExtendedReplies 
{
	/// <summary>
	///  SSH_FXP_EXTENDED_REPLY;
	/// </summary>
	class ExtendedReplyMessage : SFTPMessage
	{
        /// <summary>
        ///  Reader holding the reply data.
        /// </summary>
        private SSHDataReader reader = null;
        
        /// <summary>
        /// Name of this SFTP message.
        /// </summary>
		internal override string Name
        {
        	get
            {
              return "SSH_FXP_EXTENDED_REPLY";
            }
        }

        /// <summary>
        /// Getter for the reader holding the reply data.
        /// </summary>
        internal SSHDataReader GetDataReader()
        {
        	return reader;
        }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="">
		/// id the correlation id.
		/// </param>
		public ExtendedReplyMessage(uint id) : base(201)
		{
			// A message built this way holds no reader, and the reader getter returns null.
			SetRequestId(id);
		}
															  
		/// <summary>
		/// Constructor based upon SSHDataReader.
		/// </summary>
		/// <param name="">
		/// reader SFTP reader.
		/// </param>
		/// <param name="">
		/// length len of SC.
		/// </param>
		public ExtendedReplyMessage(SSHDataReader reader, int length) : base(201, length)
		{
            // The reader is kept after the request id is taken, so whatever follows stays unread
            // for the caller to parse from this point.
            SetRequestId(reader.ReadUInt32());
            this.reader = reader;
		}
	}
}
