using System;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;

namespace Sftp.Handle
{
    /// <summary>
    ///  The SFTP handle response. <BR/>
    ///   <CODE><PRE>
    ///  byte      SSH_FXP_HANDLE
    ///  uint32    request-id
    ///  string    handle
    /// </PRE></CODE>
    /// </summary>
    class HandleMessage : SFTPMessage
    {
        /// <summary>
        /// The opaque handle.
        /// </summary>
        private byte[] handle;

        /// <summary>
        /// Name of this SFTP message.
        /// </summary>
        internal override string Name
        {
            get
            {
                return "SSH_FXP_HANDLE";
            }
        }

        /// <summary>
        /// Getter for the handle.
        /// </summary>
        /// <returns> the opaque handle for this resource.
        /// </returns>
        internal byte[] GetHandle()
        {
            return handle;
        }

        /// <summary>
        /// Constructor for the SSH_FXP_HANDLE.
        /// </summary>
        /// <param name="">
        /// id the request ID
        /// </param>
        /// <param name="">
        /// handle the opaque handle for a file.
        /// </param>
        public HandleMessage(uint id, byte[] handle) : base(102)
        {
            SetRequestId(id);
            this.handle = handle;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="">
        /// reader the SFTP reader object.
        /// </param>
        /// <param name="">
        /// length length of the object.
        /// </param>
        public HandleMessage(SSHDataReader reader, int length) : base(102, length)
        {
            // The request id comes first on the wire, so it must be read before the handle string.
            SetRequestId(reader.ReadUInt32());
            handle = reader.ReadString();
        }

        /// <summary>
        ///  Return the SFTPMessage as a byte[], including the type and
        ///  correlation id.
        /// </summary>
        internal override byte[] ToBytes()
        {
            PacketWriter buf = new PacketWriter();
            // The length prefix counts the bytes after it: 1 type byte, 4 for the request id, 4
            // for the handle's length and the handle itself, so a 6-byte handle gives 15.
            buf.Write(9 + handle.Length);
            // The type byte is written as a literal here rather than from the stored type, so it
            // must stay in step with the value passed to the base constructor.
            buf.WriteByte(102);
            buf.Write(GetRequestId());
            buf.WriteAsString(handle);
            return buf.ToByteArray();
        }

        /// <summary>
        ///  Print out with types and correlation ids.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
            sb.Append(System.Environment.NewLine).Append("handle=").Append(HandleFormatter
            .ToHex(handle));
            return sb.ToString();
        }
    }
}
