using System;
using System.Text;

using EnterpriseDT.Util.Debug;

using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace SshKeyAlgorithms
{
	/// <summary>
	/// Recognizes and decodes SSH public keys in the format created by OpenSSH.
	/// </summary>
	class SshKeyTypeValidator : KeyAlgorithmBase
	{
		/// <summary>
		/// Matches only the start of the text, so "ssh-rsa AAAA... comment" is accepted.
		/// </summary>
		public bool IsSupportedAlgorithm(byte[] formattedKey)
		{
			String ident = ASCIIEncoding.ASCII.GetString( formattedKey );
			return ident.StartsWith("ssh-dss")
				|| ident.StartsWith("ssh-rsa")
				|| ident.StartsWith("rsa-sha2")
				|| ident.StartsWith("ecdsa-sha2-nistp")
				|| ident.StartsWith("ssh-ed25519");
		}

		public byte[] DecodeKeyBlob(byte[] formattedKey)
		{

			String ident = ASCIIEncoding.ASCII.GetString( formattedKey );
			// The expected form is "algorithm base64 [comment]". Splitting on single spaces means
			// repeated spaces produce empty tokens.
			String[] tokens = ident.Split( new char[] {' ' } );
			if (tokens.Length < 2)
				throw new SFTPException("Data format error");
			String algorithm = tokens[0];
			String data = tokens[1];
			return Base64Codec.Decode( ASCIIEncoding.ASCII.GetBytes( data ) );
		}

		public String ValidateAlgorithmName(byte[] formattedKey)
		{
			String ident = ASCIIEncoding.ASCII.GetString( formattedKey );
			String[] tokens = ident.Split( new char[] {' ' } );
			if (tokens.Length < 2)
				throw new SFTPException("Data format error");
			String algorithm = tokens[0];

			try
			{
				// Called only for its exception: an unknown name raises SSHException, which is
				// rethrown as SFTPException.
				KeyAlgorithms.GetInstance(algorithm);
				return algorithm;
			}
			catch (EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHException)
			{
				throw new SFTPException("Did not recognize algorithm '"+algorithm+"'");
			}
		}
	}
}
