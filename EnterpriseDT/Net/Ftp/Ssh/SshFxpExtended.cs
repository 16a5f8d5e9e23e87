namespace EnterpriseDT.Net.Ftp.Ssh
{
	using System;
	using System.Text;

	using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
	using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;

	/// <summary>
	/// Message sent to the server implementing a vendor-specific
	/// "extended" command. 
	/// </summary>
	internal class SshFxpExtended : SFTPMessage 
    {
		
		
		/// <summary>
		/// This suffix is appended to each extension keyword below to form the full request name
		/// sent to the server.
		/// </summary>
		internal static string NORREMEX_EXTENSION = "@enterprisedt.com";

        /// <summary>
		/// Message name
		/// </summary>
		internal override string Name
        {
            get { return "SSH_FXP_EXTENDED"; }
        }

        /// <summary>
		/// Name of the extended request
		/// </summary>
        internal string ExtendedRequest
        {
            get { return extendedRequest; }
        }
        private string extendedRequest;

        /// <summary>
		/// Sending constructor 
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="extendedRequest">name of the extended request</param>
        public SshFxpExtended(uint requestId, string extendedRequest)
			: base(SSH_FXP_EXTENDED)
        {
			RequestID = requestId;
			this.extendedRequest = extendedRequest;
        }

        /// <summary>
        /// Generate a diagnostic String
        /// </summary>
        /// <returns>diagonostic</returns>
        public override string ToString() 
        {
			StringBuilder str = new StringBuilder(base.ToString());
			str.Append(Environment.NewLine).Append("extendedRequest=" 
                    + extendedRequest);
			return str.ToString();
		}
        
    }//SshFxpExtended
    
    /// <summary>
    /// Sends a command string through the admin extension. The request name and the arguments go
    /// out as two UTF-8 strings.
    /// </summary>
    internal class SshFxpExtendedAdmin : SshFxpExtended
    {
        
		/// <summary>
		/// Admin function arguments
		/// </summary>
        internal string Args
        {
            get { return args; }
        }
        private string args;
        internal static string ADMIN_EXTENSION = "admin";

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="args">command arguments</param>
        public SshFxpExtendedAdmin(uint requestId, string args)
			: base(requestId, ADMIN_EXTENSION + NORREMEX_EXTENSION)
        {
			this.args = args;
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
        internal override byte[] ToByteArray()
        {
			SSH2DataWriter writer = new SSH2DataWriter();
            // Both strings are UTF-8 encoded before the length is worked out. Non-ASCII characters
            // take more than one byte, and the prefix must match the bytes actually written.
            byte[] req = Encoding.UTF8.GetBytes(ExtendedRequest);
            // Null args make GetBytes throw.
            byte[] argb = Encoding.UTF8.GetBytes(args);
			// The type byte and request ID come first, then each string as a 4-byte length plus
			// its bytes. A 10-byte name with 5-byte args gives 1 + 4 + 4 + 10 + 4 + 5 = 28.
			writer.Write(1 + 4 + 4 + req.Length + 4 + argb.Length);
			writer.Write(MessageType);
			writer.Write(RequestID);
            writer.WriteAsString(req);
            writer.WriteAsString(argb);
			return writer.ToByteArray();
        }

        /// <summary>
        /// Generate a diagnostic String
        /// </summary>
        /// <returns>diagonostic</returns>
        public override string ToString() 
        {
			StringBuilder str = new StringBuilder(base.ToString());
			str.Append(Environment.NewLine).Append("args=" + args);
			return str.ToString();
		}
        
    }//SshFxpExtendedAdmin
    
    /// <summary>
    /// Asks the server for a CRC over a byte range of a remote file.
    /// </summary>
    internal class SshFxpExtendedCrc : SshFxpExtended
    {
		/// <summary>
		/// Remote file to perform CRC on
		/// </summary>
		internal string Path
        {
            get { return path; }
        }
        private string path;

		/// <summary>
		/// Offset in remote file to start calculating CRC
		/// </summary>
		internal long Offset
        {
            get { return offset; }
        }
        private long offset;

		/// <summary>
		/// Number of bytes from offset for calculating CRC
		/// </summary>
		internal override int Length
        {
            // This overrides the base Length. Reading Length on this message gives the CRC byte
            // count, not a message size.
            get { return len; }
        }
        private int len;
        internal static string CRC_EXTENSION = "crc";

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="path">remote file to perform CRC on</param>
		/// <param name="offset">offset in remote file to start from</param>
		/// <param name="len">number of bytes from offset</param>
        public SshFxpExtendedCrc(uint requestId, string path, long offset, int len)
			: base(requestId, CRC_EXTENSION + NORREMEX_EXTENSION)
        {
            this.path = path;
            this.offset = offset;
            this.len = len;
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
        internal override byte[] ToByteArray()
        {
			SSH2DataWriter writer = new SSH2DataWriter();
            byte[] req = Encoding.UTF8.GetBytes(ExtendedRequest);
            byte[] pathb = Encoding.UTF8.GetBytes(Path);
			// The 8 is the 64-bit offset and the final 4 is the 32-bit byte count.
			writer.Write(1 + 4 + 4 + req.Length + 4 + pathb.Length 
                            + 8 + 4);
			writer.Write(MessageType);
			writer.Write(RequestID);
            writer.WriteAsString(req);
            writer.WriteAsString(pathb);
            // The offset must be written before the count, in the same order as the length sum.
            writer.Write(offset);
            writer.Write(len);
			return writer.ToByteArray();
        }

        /// <summary>
        /// Generate a diagnostic String
        /// </summary>
        /// <returns>diagonostic</returns>
        public override string ToString() 
        {
			StringBuilder str = new StringBuilder(base.ToString());
			str.Append(Environment.NewLine).Append("args=" + Path);
            str.Append(",offset=").Append(offset).Append(",len=").Append(len);
			return str.ToString();
		}
        
    }//SshFxpExtendedCrc
    
    internal class SshFxpExtendedIdentity : SshFxpExtended
    {
		internal static string ID_EXTENSION = "identity";
		public static string EDITION_ERROR = "EDITION_ERROR";
		public static string API_VERSION_ERROR = "API_VERSION_ERROR";
		public static string CLIENT_TYPE_ERROR = "CLIENT_TYPE_ERROR";
		
        /// <summary>
        /// Get/set the message identity information
        /// </summary>
        internal SoftwareIdentity Identity
        {
            get { return identity; }
            // The identity can be replaced after construction. ToByteArray and ToString use
            // whatever is set at the time they run, and a null identity makes both throw.
            set { identity = value; }
        }
            
        /// <summary>
        /// Client's identity information
        /// </summary>
        private SoftwareIdentity identity;

        /// <summary>
		/// Sending constructor which stores the data payload in the supplied
		/// buffer. The message type is passed to the super-class.
		/// </summary>
		/// <param name="requestId">the ID of this message</param>
		/// <param name="identity">client's identity information</param>
        public SshFxpExtendedIdentity(uint requestId, SoftwareIdentity identity)
			: base(requestId, ID_EXTENSION + NORREMEX_EXTENSION)
        {
            this.Identity = identity;
        }

        /// <summary>
        /// Convert to message protocol format
        /// </summary>
        /// <returns>message in protocol format</returns>
        internal override byte[] ToByteArray()
        {
            // Serialization is handed to SoftwareIdentity, which is given the request name, type
            // and request ID.
            return Identity.ToByteArray(ExtendedRequest, MessageType, 
                                        RequestID);
        }

        /// <summary>
        /// Generate a diagnostic String
        /// </summary>
        /// <returns>diagonostic</returns>
        public override string ToString() 
        {
            // Only the identity text is returned, without the base message details.
            return Identity.ToString();
        }
        
    }//SshFxpExtendedIdentity
    
}
