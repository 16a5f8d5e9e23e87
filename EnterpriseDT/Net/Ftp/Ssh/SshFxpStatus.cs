using System;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using System.Collections.Specialized;
using System.Text;
namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// SSH_FXP_STATUS message
	/// </summary>
	public class SshFxpStatus : SFTPMessage  {
		/// <summary>
		/// Status codes as they appear on the wire; 0 alone means success, as IsOk shows.
		/// </summary>
		public const int SSH_FX_OK = 0;
		public const int SSH_FX_EOF = 1;
		public const int SSH_FX_NO_SUCH_FILE = 2;
		public const int SSH_FX_PERMISSION_DENIED = 3;
		public const int SSH_FX_FAILURE = 4;
		public const int SSH_FX_BAD_MESSAGE = 5;
		public const int SSH_FX_NO_CONNECTION = 6;
		public const int SSH_FX_CONNECTION_LOST = 7;
		public const int SSH_FX_OP_UNSUPPORTED = 8;
		public const int SSH_FX_INVALID_HANDLE = 9;
		public const int SSH_FX_NO_SUCH_PATH = 10;
		public const int SSH_FX_FILE_ALREADY_EXISTS = 11;
		public const int SSH_FX_WRITE_PROTECT = 12;
		public const int SSH_FX_NO_MEDIA = 13;
		public const int SSH_FX_NO_SPACE_ON_FILESYSTEM = 14;
		public const int SSH_FX_QUOTA_EXCEEDED = 15;
		public const int SSH_FX_UNKNOWN_PRINCIPAL = 16;
		public const int SSH_FX_LOCK_CONFLICT = 17;
		public const int SSH_FX_DIR_NOT_EMPTY = 18;
		public const int SSH_FX_NOT_A_DIRECTORY = 19;
		public const int SSH_FX_INVALID_FILENAME = 20;
		public const int SSH_FX_LINK_LOOP = 21;
		public const int SSH_FX_CANNOT_DELETE = 22;
		public const int SSH_FX_INVALID_PARAMETER = 23;
		public const int SSH_FX_FILE_IS_A_DIRECTORY = 24;
		public const int SSH_FX_BYTE_RANGE_LOCK_CONFLICT = 25;
		public const int SSH_FX_BYTE_RANGE_LOCK_REFUSED = 26;
		public const int SSH_FX_DELETE_PENDING = 27;
		public const int SSH_FX_FILE_CORRUPT = 28;
		public const int SSH_FX_OWNER_INVALID = 29;
		public const int SSH_FX_GROUP_INVALID = 30;

		private int errorCode;
		private String errorMessage;
		/// <summary>
		/// Empty by default from the outbound constructor. It stays null when a received message
		/// ends before this field.
		/// </summary>
		private String language;
        private System.Text.Encoding encoding;
		/// <summary>
		/// Holds any extra strings after the language field; it is empty when none are present.
		/// </summary>
		private StringCollection languageTags= new StringCollection();

		internal override String Name {
			get {
				return "SSH_FXP_STATUS";
			}
		}

		/// <summary>
		///  Is the status OK?
		/// </summary>
		internal bool IsOk() {
			// Any nonzero code, including end-of-file, counts as not OK.
			return errorCode == SSH_FX_OK;
		}

		/// <summary>
		/// The error code
		/// </summary>
		internal int ErrorCode { get {
			return errorCode;
		} }

		/// <summary>
		/// The message, which is meant to be human-readable
		/// </summary>
		internal String ErrorMessage { get {
			return errorMessage;
		} }

		/// <summary>
		///  Language tag as defined in [RFC-1766]
		/// </summary>
		internal String GetLanguage() {
			return language;
		}

		/// <summary>
		/// Any other detail information sent by the server, which is typically
		/// meant to be displayed automatically
		/// </summary>
		internal StringCollection GetLanguageTags() {
			return languageTags;
		}

        /// <summary>
        /// Create a status message (request-id = requestId)
        /// </summary>
        /// <param name="requestId">The file request id</param>
        /// <param name="errorCode">Status code from server</param>
        /// <param name="msg">Error message from server</param>
        public SshFxpStatus(uint requestId, int errorCode, string msg, System.Text.Encoding encoding) : base(SSH_FXP_STATUS) {
			RequestID = requestId;
			this.errorCode = errorCode;
			errorMessage = msg;
			language = "";
			this.encoding = encoding;
		}

		/// <summary>
		/// Return the serialized form of the message
		/// </summary>
		/// <param name="version"></param>
		internal byte[] BuildPacket(int version) {
			// 13 = 4-byte length + 1 type byte + 4 request id + 4 error code.
			int headerLength = 13;
			byte[] buffer = null;
			int packetLength = 0;
            byte[] messageBytes = encoding.GetBytes(errorMessage);
			byte[] languageBytes = encoding.GetBytes(language);
			int offset = 0;
			// Versions 3 and above also carry the message and language strings; older versions
			// stop after the error code.
			if (version >= 3) {
                buffer = new byte[headerLength + 4 + messageBytes.Length + 4 +
					languageBytes.Length];
				// The length field excludes itself. For example, a 2-byte message with an empty
				// language gives packetLength 13 + 2 + 4 + 0 = 19 in a 23-byte buffer.
				packetLength = 13 + messageBytes.Length + 4 + languageBytes.Length;
			} else {
				buffer = new byte[headerLength];
				// 9 = type byte + request id + error code, matching the 13-byte buffer minus the
				// length field.
				packetLength = 9;
			}

			// Fields are written by hand in a fixed order, and offset must advance by each field's
			// exact size.
			ByteWriter.WriteInt32(buffer, offset, packetLength);
			offset += 4;
			// The type byte is written literally as 101, the same value passed to the base
			// constructor.
			buffer[offset++] = 101;
			ByteWriter.WriteUInt32(buffer, offset, RequestID);
			offset += 4;
			ByteWriter.WriteInt32(buffer, offset, errorCode);
			offset += 4;
			if (version >= 3) {
				ByteWriter.WriteInt32(buffer, offset,
					messageBytes.Length);
				offset += 4;
				Buffer.BlockCopy(messageBytes, 0, buffer, offset,
					messageBytes.Length);
				offset += messageBytes.Length;
				ByteWriter.WriteInt32(buffer, offset,
					languageBytes.Length);
				offset += 4;
				// Last field, so offset is not advanced afterward.
				Buffer.BlockCopy(languageBytes, 0, buffer, offset,
					languageBytes.Length);
			}
			return buffer;
		}

		/// <summary>
		/// Deserialization - read fields from data stream and generate object instance
		/// from member variables
		/// </summary>
		/// <param name="reader">the data stream as a SSHDataReader</param>
		/// <param name="length">the data length of the message just read</param>
        internal SshFxpStatus(SSHDataReader reader, int length, System.Text.Encoding encoding) : base(SSH_FXP_STATUS, length) {
            RequestID = reader.ReadUInt32();
            errorCode = reader.ReadInt32();
            this.encoding = encoding;
            // The code is logged before any optional fields, so it is recorded even if later
            // parsing stops.
            SFTPMessage.log.Debug("ErrorCode|Status=" + errorCode.ToString());

            // Older peers may send only the code. With fewer than 4 bytes left for a string
            // length, the message and language stay unset.
            if (reader.Available < 4)
                return;
            try {
                errorMessage = encoding.GetString(reader.ReadString());
                if (reader.Available < 4)
                    return;
                // The language tag is decoded as ASCII regardless of the message encoding.
                language =
                   System.Text.Encoding.ASCII.GetString(reader.ReadString());

                // Each remaining string needs at least its 4-byte length prefix, so fewer than 4
                // leftover bytes end the loop.
                while (reader.Available >= 4) {
                    string str = System.Text.Encoding.ASCII.GetString(reader.ReadString());

                    if (str != null)
                        languageTags.Add(str);
                }
            }
            catch (System.IO.IOException ex) {
                // A malformed tail is logged and dropped; the fields already read are kept and no
                // exception escapes.
                log.Warn("Corrupt message/data in SSH_FXP_STATUS - ignoring (" +
                    ex.Message + ")");
            }
        }

		public override String ToString(){
			StringBuilder sb = new StringBuilder(base.ToString());	
			sb.Append(Environment.NewLine).Append("errorCode=").Append(errorCode);
			sb.Append(Environment.NewLine).Append("errorMessage=").Append(errorMessage);
			sb.Append(Environment.NewLine).Append("language=").Append(language);
			return sb.ToString();
		}
	}
}
