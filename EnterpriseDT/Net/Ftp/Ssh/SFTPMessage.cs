using System;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// SFTP message type numbers (draft-ietf-secsh-filexfer)
	/// </summary>
	internal static class MessageCodes
	{
		public const byte SSH_FXP_INIT = 1;
		public const byte SSH_FXP_VERSION = 2;
		public const byte SSH_FXP_OPEN = 3;
		public const byte SSH_FXP_CLOSE = 4;
		public const byte SSH_FXP_READ = 5;
		public const byte SSH_FXP_WRITE = 6;
		public const byte SSH_FXP_LSTAT = 7;
		public const byte SSH_FXP_FSTAT = 8;
		public const byte SSH_FXP_SETSTAT = 9;
		public const byte SSH_FXP_FSETSTAT = 10;
		public const byte SSH_FXP_OPENDIR = 11;
		public const byte SSH_FXP_READDIR = 12;
		public const byte SSH_FXP_REMOVE = 13;
		public const byte SSH_FXP_MKDIR = 14;
		public const byte SSH_FXP_RMDIR = 15;
		public const byte SSH_FXP_REALPATH = 16;
		public const byte SSH_FXP_STAT = 17;
		public const byte SSH_FXP_RENAME = 18;
		public const byte SSH_FXP_READLINK = 19;
		public const byte SSH_FXP_SYMLINK = 20;
		public const byte SSH_FXP_STATUS = 101;
		public const byte SSH_FXP_HANDLE = 102;
		public const byte SSH_FXP_DATA = 103;
		public const byte SSH_FXP_NAME = 104;
		public const byte SSH_FXP_ATTRS = 105;
		public const byte SSH_FXP_EXTENDED = 200;
		public const byte SSH_FXP_EXTENDED_REPLY = 201;
		/// <summary>Any type not listed here</summary>
		public const byte SSH_FXP_UNKNOWN = 0;
	}

	/// <summary>
	/// Base of the SFTP messages. Each message writes itself whole, length field first.
	/// </summary>
	public abstract class SFTPMessage
	{
		/// <summary>
		/// Public copies of MessageCodes. Each value must stay equal to its MessageCodes
		/// counterpart.
		/// </summary>
		public const byte SSH_FXP_INIT = MessageCodes.SSH_FXP_INIT;
		public const byte SSH_FXP_VERSION = MessageCodes.SSH_FXP_VERSION;
		public const byte SSH_FXP_OPEN = MessageCodes.SSH_FXP_OPEN;
		public const byte SSH_FXP_CLOSE = MessageCodes.SSH_FXP_CLOSE;
		public const byte SSH_FXP_READ = MessageCodes.SSH_FXP_READ;
		public const byte SSH_FXP_WRITE = MessageCodes.SSH_FXP_WRITE;
		public const byte SSH_FXP_LSTAT = MessageCodes.SSH_FXP_LSTAT;
		public const byte SSH_FXP_FSTAT = MessageCodes.SSH_FXP_FSTAT;
		public const byte SSH_FXP_SETSTAT = MessageCodes.SSH_FXP_SETSTAT;
		public const byte SSH_FXP_FSETSTAT = MessageCodes.SSH_FXP_FSETSTAT;
		public const byte SSH_FXP_OPENDIR = MessageCodes.SSH_FXP_OPENDIR;
		public const byte SSH_FXP_READDIR = MessageCodes.SSH_FXP_READDIR;
		public const byte SSH_FXP_REMOVE = MessageCodes.SSH_FXP_REMOVE;
		public const byte SSH_FXP_MKDIR = MessageCodes.SSH_FXP_MKDIR;
		public const byte SSH_FXP_RMDIR = MessageCodes.SSH_FXP_RMDIR;
		public const byte SSH_FXP_REALPATH = MessageCodes.SSH_FXP_REALPATH;
		public const byte SSH_FXP_STAT = MessageCodes.SSH_FXP_STAT;
		public const byte SSH_FXP_RENAME = MessageCodes.SSH_FXP_RENAME;
		public const byte SSH_FXP_READLINK = MessageCodes.SSH_FXP_READLINK;
		public const byte SSH_FXP_SYMLINK = MessageCodes.SSH_FXP_SYMLINK;
		public const byte SSH_FXP_STATUS = MessageCodes.SSH_FXP_STATUS;
		public const byte SSH_FXP_HANDLE = MessageCodes.SSH_FXP_HANDLE;
		public const byte SSH_FXP_DATA = MessageCodes.SSH_FXP_DATA;
		public const byte SSH_FXP_NAME = MessageCodes.SSH_FXP_NAME;
		public const byte SSH_FXP_ATTRS = MessageCodes.SSH_FXP_ATTRS;
		public const byte SSH_FXP_EXTENDED = MessageCodes.SSH_FXP_EXTENDED;
		public const byte SSH_FXP_EXTENDED_REPLY = MessageCodes.SSH_FXP_EXTENDED_REPLY;
		public const byte SSH_FXP_UNKNOWN = MessageCodes.SSH_FXP_UNKNOWN;

		protected static Logger log = Logger.GetLogger("SFTPMessage");

		private byte messageType;
		private int length;
		/// <summary>
		/// 0 until set.
		/// </summary>
		private uint requestID = 0;

		protected SFTPMessage(byte type)
		{
			messageType = type;
		}

		/// <summary>
		/// A received message: length is its length as read from the wire
		/// </summary>
		protected SFTPMessage(byte type, int length)
		{
			messageType = type;
			this.length = length;
		}

		public uint RequestID
		{
			get { return requestID; }
			set { requestID = value; }
		}

		public byte MessageType
		{
			get { return messageType; }
		}

		/// <summary>
		/// Length of a received message (type byte and fields)
		/// </summary>
		internal virtual int Length
		{
			get { return length; }
		}

		internal abstract string Name { get; }

		/// <summary>
		/// The message as sent: length, type, then the fields. Messages only ever received
		/// have no sent form.
		/// </summary>
		internal virtual byte[] ToByteArray()
		{
			throw new NotSupportedException(Name + " is not sent by the client");
		}

		/// <summary>
		/// Logs the message (its ToString at ALL level) after prefix
		/// </summary>
		internal void Log(string prefix)
		{
			// Checked first so the string is built only when debug logging is on.
			if (log.DebugEnabled)
				log.Debug(prefix + Name + " (id=" + requestID + ")");
			// ToString may list every field, so it is logged only at the most detailed level.
			if (log.IsEnabledFor(Level.ALL))
				log.Log(Level.ALL, "{0}{1}", prefix, ToString());
		}

		public override string ToString()
		{
			return Name + ": requestID=" + requestID;
		}
	}
}
