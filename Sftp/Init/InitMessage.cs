using System;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util;

namespace Sftp.Init {
    /// <summary>
    ///  SSH_FXP_INIT CLIENT MESSAGE;
    /// <CODE><PRE>
    /// byte      SSH_FXP_INIT
    /// uint32    version
    /// </PRE></CODE>
    /// </summary>
    class InitMessage : SFTPMessage
    {
        /// <summary>
        /// version id
        /// </summary>
        private int version;

        /// <summary>
        /// Getter for the name of the message type.
        /// </summary>
        /// <returns> message name.
        /// </returns>
        internal override string Name
        {
            get
            {
                return "SSH_FXP_INIT";
            }

        }

        /// <summary>
        /// Getter for the version number.
        /// </summary>
        /// <returns> returns the version number.
        /// </returns>
        internal int Version {
          get {
            return version;
          }
        }

        /// <summary>
        /// Return the SFTPMessage as a byte[].  The byte array is correctly
        /// formatted for SFTP transport.
        /// </summary>
        internal override byte[] ToBytes()
        {
            PacketWriter buf = new PacketWriter();
            // Five bytes follow the length: the type byte and the four-byte version.
            buf.Write(5);
            buf.WriteByte(1); // direct access to type
            // The version goes out as the field given to the constructor; a message built from a
            // reader sends back what was read.
            buf.Write(version);
            return buf.ToByteArray();
        }

        /// <summary>
        ///   Constructing a SSH_FXP_INIT with our value.
        /// </summary>
        public InitMessage(int version) : base(1)
        {
            this.version = version;
        }

        /// <summary>
        /// Constructor based on the reader.
        /// </summary>
        /// <param name="reader">
        /// SFTP reader object
        /// </param>
        /// <param name="length">
        /// length of this object.
        /// </param>
        internal InitMessage(SSHDataReader reader, int length) : base(1, length)
        {
            // Unlike the request-bearing messages, an init carries no request id, so the version
            // is the first field after the type.
            version = reader.ReadInt32();
        }

        /// <summary>
        /// Print out the message.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
            sb.Append(System.Environment.NewLine).Append("version=").Append(version);
            return sb.ToString();
        }
    }
}
