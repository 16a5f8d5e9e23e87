using System;
using System.IO;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
	/// <summary>
	/// Makes the message object for one received SFTP message (type byte and fields, without
	/// the length field)
	/// </summary>
	internal class SFTPMessageParser
	{
		internal static SFTPMessage Parse(byte[] data, Encoding encoding)
		{
			return Parse(data, 0, data.Length, encoding);
		}

		/// <summary>
		/// length excludes the 4-byte length prefix. The reader covers data[offset, offset+length),
		/// with the type byte first.
		/// </summary>
		internal static SFTPMessage Parse(byte[] data, int offset, int length, Encoding encoding)
		{
			SSHDataReader reader = new SSHDataReader(data, offset, length);
			byte type = reader.ReadByte();
			switch (type)
			{
				case MessageCodes.SSH_FXP_VERSION:
					return new SshFxpVersion(reader, length);
				case MessageCodes.SSH_FXP_STATUS:
					return new SshFxpStatus(reader, length, encoding);
				case MessageCodes.SSH_FXP_HANDLE:
					return new SshFxpHandle(reader, length);
				case MessageCodes.SSH_FXP_DATA:
					return new SshFxpData(reader, length);
				case MessageCodes.SSH_FXP_NAME:
					return new SshFxpName(reader, length, encoding);
				case MessageCodes.SSH_FXP_ATTRS:
					return new SshFxpAttrs(reader, length);
				case MessageCodes.SSH_FXP_EXTENDED_REPLY:
					return new SshFxpExtendedReply(reader, length);
				default:
					// Types not listed are kept as SshFxpUnknown rather than rejected.
					return new SshFxpUnknown(type, reader, length);
			}
		}
	}

	/// <summary>
	/// Joins the channel's data into whole SFTP messages and hands each to the channel
	/// receiver, which stores it
	/// </summary>
	internal class SftpMessageReceiver
	{
		private static Logger log = Logger.GetLogger("SftpMessageReceiver");

		private SFTPChannelReceiver channel;
		private byte[] buffer = new byte[0x10000];
		private int count;

		internal SftpMessageReceiver(SFTPChannelReceiver channel)
		{
			this.channel = channel;
		}

		internal void Append(byte[] data, int offset, int length)
		{
			// Appends from different threads must not interleave in the buffer.
			lock (this)
			{
				if (count + length > buffer.Length)
				{
					// Doubles the buffer or grows it to exactly fit, whichever is larger. For
					// example, 65536 bytes with count 60000 and length 10000 becomes 131072.
					byte[] b = new byte[Math.Max(buffer.Length * 2, count + length)];
					Buffer.BlockCopy(buffer, 0, b, 0, count);
					buffer = b;
				}
				Buffer.BlockCopy(data, offset, buffer, count, length);
				count += length;
				int pos = 0;
				// A message needs at least its 4-byte length field before it can be measured.
				while (count - pos >= 4)
				{
					int messageLength = SSHUtil.ReadInt32(buffer, pos);
					// A message always has a type byte. Zero, and length values that read as
					// negative, are rejected.
					if (messageLength <= 0)
						throw new SFTPException("Bad SFTP message length " + messageLength);
					// A partial message stays buffered until a later Append completes it.
					if (count - pos - 4 < messageLength)
						break;
					SFTPMessage message = channel.ReadMessage(buffer, pos + 4, messageLength);
					channel.WriteMessage(message);
					pos += 4 + messageLength;
				}
				if (pos > 0)
				{
					// Moves the leftover partial message to the start of the buffer.
					Buffer.BlockCopy(buffer, pos, buffer, 0, count - pos);
					count -= pos;
				}
			}
		}
	}
}
