using System;
using System.Text;

using EnterpriseDT.Net.Ftp.Ssh;

/// <summary>
/// Wrapper for SFTP_FXP_EXTENDED messages
/// </summary>
internal class IdentityErrorBase: SFTPMessage
{
	private string extendedRequest;


	/// <summary>
	/// <see cref="SFTPMessage.Name"/>
	/// </summary>
	internal override string Name 
	{
		get { return "SSH_FXP_EXTENDED"; }
	}

	internal string GetRequestName()
	{
		return extendedRequest;
	}

	/// <summary>
	/// Constructor
	///  
	/// @param id message id
	/// @param extendedRequest extended request
	/// </summary>
	public IdentityErrorBase(uint id, string extendedRequest) : 
		base(SSH_FXP_EXTENDED) 
	{
		// Subclasses pass the full request name here, so the name is fixed from construction on.
		SetId(id);
		this.extendedRequest = extendedRequest;					
	}

	/// <summary>
	/// Dump to string
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder(base.ToString());
		sb.Append(Environment.NewLine).Append("extendedRequest=")
			.Append(extendedRequest);
		return sb.ToString();
	}

	/// <summary>
	/// Subclasses join their own prefix with this suffix to form the extension request name.
	/// </summary>
	internal static string DomainSuffix = "@enterprisedt.com";
}
