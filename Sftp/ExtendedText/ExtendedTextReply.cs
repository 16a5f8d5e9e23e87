using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;
using Sftp.ExtendedReplies;

namespace Sftp.ExtendedText 
{
	/// <summary>
	/// Extended reply carrying a text value.
	/// </summary>
	class ExtendedTextReply : ExtendedReplyMessage
	{
        /// <summary>
        /// The reply text.
        /// </summary>
        private string name = null;

        /// <summary>
        /// Getter for the reply text.
        /// </summary>
		internal string GetText() {
          return name;
        }

		/// <summary>
        /// Constructor for building and sending the data.
		/// </summary>
        /// <param name="id">The correlation id.
		/// </param>
        /// <param name="name">The reply text.
		/// </param>
		public ExtendedTextReply(uint id, string name)
			: base(201)
		{
			SetRequestId(id);
            // A null text would fail when the message is turned into bytes.
            this.name = name;
		}

        /// <summary>
        /// Sets the byte representation of this SFTP message.
        /// </summary>
        /// <returns>
        /// Returns the byte array of this SFTP message.
        /// </returns>
		internal override byte[] ToBytes()
		{
			PacketWriter buf = new PacketWriter();
            // The text is sent as a UTF-8 string; its byte count, not its character count, sets
            // the length, so 5 one-byte characters give 14.
            byte[] path = System.Text.Encoding.UTF8.GetBytes(name);
            buf.Write(9 + path.Length);
			buf.WriteByte(GetMessageType());
			buf.Write(GetRequestId());
			buf.WriteAsString(path);
			return buf.ToByteArray();
		}
	}
}
