using System;
using System.Text;

using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;

namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// This class represents the OpenSSH Public Key format
    /// </summary>
    internal class OpenSSHPublicKeyFormat : IPublicKeyFormat
    {
        /// <summary>
        /// Whether the specified byte sequence is in this format
        /// </summary>
        /// <param name="formattedKey">formatted key</param>
        /// <returns>true if the key is in this format</returns>
        public bool IsFormatted(byte[] formattedKey)
        {
            string inputKey = Encoding.ASCII.GetString(formattedKey);
            // Only the leading algorithm name is checked; the Base64 part is not validated until
            // GetKeyBlob.
            if (inputKey.StartsWith("ssh-dss") ||
                inputKey.StartsWith("ssh-rsa") ||
                inputKey.StartsWith("rsa-sha2") ||
                inputKey.StartsWith("ecdsa-sha2-nistp") ||
                inputKey.StartsWith("ssh-ed25519"))
            {
                return true;
            }
            else
            {
                return false;
            }
		}

		/// <summary>
		/// Extract the key bytes from the specified byte sequence
		/// </summary>
        /// <param name="formattedKey">formatted key</param>
        /// <returns>key blob</returns>
		public byte[] GetKeyBlob(byte[] formattedKey)
		{
			string inputKey = Encoding.ASCII.GetString(formattedKey);
			// Split on single spaces, so two spaces together make an empty key part; any comment
			// after the key is ignored.
			string[] keyParts = inputKey.Split(' ');
			if (keyParts.Length < 2)
				throw new SFTPException("Data format error");

			string algorithm = keyParts[0];
			string keyText = keyParts[1];

            // Decodes the second field only; the algorithm name is not compared with the name
            // inside the blob.
            return Base64.Decode(Encoding.ASCII.GetBytes(keyText));
        }

		/// <summary>
		/// Get the algorithm name of the specified key
		/// </summary>
		/// <param name="formattedKey">formatted key</param>
		/// <returns>algorithm name</returns>
		public string GetAlgorithm(byte[] formattedKey)
		{
			string inputKey = Encoding.ASCII.GetString(formattedKey);
			string[] keyParts = inputKey.Split(' ');
			if (keyParts.Length < 2)
				throw new SFTPException("Data format error");

			string algorithm = keyParts[0];
			try
			{
				// Used only to check the name: an unknown algorithm raises SSHException, reported
				// as an SFTPException.
				SSH2Util.PublicKeyAlgorithmType(algorithm);
				return algorithm;
			}
			catch(SSHException)
			{
				throw new SFTPException("Did not recognize algorithm '" + algorithm + "'");
			}
		}

	} // end of class OpenSSHPublicKeyFormat
}
