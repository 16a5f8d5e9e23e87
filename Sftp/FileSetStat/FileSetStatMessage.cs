using System;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace Sftp.FileSetStat
{
    /// <summary>
    /// SFTP fsetstat. <BR/>
    /// <CODE><PRE>
    ///  byte      SSH_FXP_FSETSTAT
    ///  uint32    request-id
    ///  string    handle
    ///  ATTRS     attrs
    /// </PRE></CODE>
    /// </summary>
    class FileSetStatMessage : SFTPMessage
    {
        /// <summary>
        /// The opaque handle of the file.
        /// </summary>
        private byte[] handle;

        /// <summary>
        /// The attributes to be set.
        /// </summary>
        private FileAttributeSet attributes;

        /// <summary>
        /// Name of this SFTP message.
        /// </summary>
        internal override string Name
        {
            get
            {
                return "SSH_FXP_FSETSTAT";
            }
        }

        /// <summary>
        /// Getter for the handle.
        /// </summary>
        internal byte[] GetHandle()
        {
            return handle;
        }

        /// <summary>
        /// Getter for the attributes.
        /// </summary>
        internal FileAttributeSet GetAttributes()
        {
            return attributes;
        }

        /// <summary>
        /// Constructor for the SSH_FXP_FSETSTAT.
        /// </summary>
        /// <param name="id">The correlation id.</param>
        /// <param name="handle">The opaque handle of the file.</param>
        /// <param name="attributes">The attributes to be set.</param>
        public FileSetStatMessage(uint id, byte[] handle, FileAttributeSet attributes)
            : base(10)
        {
            SetRequestId(id);
            this.handle = handle;
            this.attributes = attributes;
        }

        /// <summary>
        /// Constructor from the reader.
        /// </summary>
        /// <param name="reader">SFTP reader.</param>
        /// <param name="length">The length of this object.</param>
        internal FileSetStatMessage(SSHDataReader reader, int length)
            : base(10, length)
        {
            SetRequestId(reader.ReadUInt32());
            // The handle is read before the attributes to match the wire order shown above.
            handle = reader.ReadString();
            attributes = new FileAttributeSet(reader);
        }

        /// <summary>
        /// Return the SFTPMessage as a byte[].  The byte array is correctly
        /// formatted for SFTP transport.
        /// </summary>
        internal override byte[] ToBytes()
        {
            PacketWriter buf = new PacketWriter();
            // The attributes must not be null here, since no empty substitute is used as in the
            // open message.
            byte[] a = attributes.ToByteArray();
            // The length covers the type byte, the request id, the handle with its 4-byte length
            // and the attribute bytes; a 6-byte handle with 8 attribute bytes gives 9 + 6 + 8 =
            // 23.
            buf.Write(9 + handle.Length + a.Length);
            buf.WriteByte(GetMessageType());
            buf.Write(GetRequestId());
            buf.WriteAsString(handle);
            // The attributes follow the handle, the same order the reader constructor reads them.
            buf.Write(a);
            return buf.ToByteArray();
        }

        /// <summary>
        /// Print out with types and correlation id.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
            sb.Append(System.Environment.NewLine).Append("handle=").Append(HandleFormatter.ToHex(handle));
            sb.Append(System.Environment.NewLine).Append("attributes=").Append(attributes.ToString());
            return sb.ToString();
        }
    }
}
