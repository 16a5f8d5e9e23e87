using System;
using System.Text;

/// <summary>
/// Wrapper for SSH_FXP_EXTENDED admin messages
/// </summary>
internal class SftpAdminExtendedMessage : IdentityErrorBase
{
	private string arguments;

	internal string GetArguments()
	{
		return arguments;
	}

	/// <summary>
	/// Constructor
	///  
	/// @param id message id
	/// @param toRun arguments of the admin request
	/// </summary>
	public SftpAdminExtendedMessage(uint id, string toRun) :
		base(id, AdminPrefix + DomainSuffix)
	{
		this.arguments = toRun;
	}

	/// <summary>
	/// <see cref="SFTPMessage.ToBytes()"/>
	/// </summary>
	internal override byte[] ToBytes()
	{
		var w = new Ssh2PacketWriting.PacketWriter();
		byte[] er = System.Text.Encoding.UTF8.GetBytes(GetRequestName());
		byte[] toRun = System.Text.Encoding.UTF8.GetBytes(arguments);
		// Both strings are measured as UTF-8 bytes, not chars, because bytes are what get written.
		// The 9 covers the type, the id and the name's length field, and the 4 covers the
		// arguments' length field.
		w.WriteInt(9 + er.Length + 4 + toRun.Length);
		w.WriteByte(GetMessageType());
		w.WriteUInt(GetId()); // id
		w.WriteLengthPrefixed(er);
		w.WriteLengthPrefixed(toRun);
		return w.ToArray();
	}

	/// <summary>
	/// Dump to string
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
		sb.Append(Environment.NewLine).Append("args=").Append(arguments);
		return sb.ToString();
	}

	internal static string AdminPrefix = "admin";
}
