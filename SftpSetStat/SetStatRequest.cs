using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
namespace SftpSetStat
{
	/// <summary>
	/// SSH_FXP_SETSTAT request
	/// </summary>
	class SetStatRequest : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage  {

		private String path;
		/// <summary>
		/// Attributes serialize themselves; this class only appends their bytes after the path.
		/// </summary>
		private FileAttributeSet attributes;
        private Encoding encoding;

		internal override String Name {
			get {
				return "SSH_FXP_SETSTAT";
			}
		}

		internal String GetPath() {
			return path;
		}

		internal FileAttributeSet GetAttributes() {
			return attributes;
		}

		public SetStatRequest(
			uint requestId, 
			String path, 
			FileAttributeSet attrs, 
			Encoding encoding)
			:
			base(9) {
			SetRequestId(requestId);
			this.path = path;
			attributes = attrs;
			this.encoding = encoding;
		}

		/// <summary>
		/// Deserialization - read fields from data stream and generate object instance
		/// from member variables
		/// </summary>
		/// <param name="reader">the data stream as a SSHDataReader</param>
		/// <param name="length">the data length of the message just read</param>
		/// <param name="encoding">Character encoding</param>
		internal SetStatRequest(
			EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader reader, 
			int length, 
			Encoding encoding)	:
			base(9, length)	{

			SetRequestId(reader.ReadUInt32());
			this.encoding = encoding;
			path = encoding.GetString(reader.ReadString());
			// The attribute block follows the path directly and is parsed from the same reader, so
			// it must be read last.
			attributes = new FileAttributeSet(reader);
		}

		/// <summary>
		/// Paths read without an explicit encoding are taken as UTF-8.
		/// </summary>
		internal SetStatRequest(
			EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader reader, 
			int length)
            : this(reader, length, System.Text.Encoding.UTF8) { }

		/// <summary>
		/// Serialize member variables and generate the message as a byte array
		/// </summary>
		/// <returns>the message as a byte array</returns>
		internal override byte[] GetBytes() {
			PacketWriter writer = new PacketWriter();
            byte[] pathBytes = this.encoding.GetBytes(path);

			// The attribute bytes are produced before Start so that their length can be counted in
			// the reserved size.
			byte[] attrB = attributes.GetBytes();		
			// No extra prefix is added for the attributes because WriteBytes writes them raw. For
			// example, a 4-byte path and 8 attribute bytes give 9 + 4 + 8 = 21.
			writer.Start(9 + pathBytes.Length + attrB.Length);

			writer.Write(this.GetPacketType());
			writer.Write(this.GetRequestId());
			writer.Write(pathBytes);
			// WriteBytes is used rather than Write, so the attribute block gets no length prefix
			// of its own.
			writer.WriteBytes(attrB);

			return writer.Finish();
		}

		public override String ToString(){
			StringBuilder sb = new StringBuilder(base.ToString());	
			sb.Append(Environment.NewLine).Append("path=").Append(path);
			sb.Append(Environment.NewLine).Append("attributes=")
				.Append(attributes.ToString());
			return sb.ToString();
		}
	}
}
