/*
 * Translates cipher selections between a CipherAlgorithm array and an SSHCipherAlgorithm flag set,
 * in both directions. Converting to flags discards order and duplicates. Converting back rebuilds
 * the array in one fixed order, so a round trip can reorder the input.
 */
using System.Collections.Generic;
using EnterpriseDT.Net.Ssh;
using CipherAlgorithm = EnterpriseDT.Net.Ssh.Tallelio.SSHC.CipherAlgorithm;

namespace EnterpriseDT.Net.Ssh
{
	internal class CipherAlgorithmConverter
	{
		/// <summary>
		/// Starts at 0 and ORs in one flag per recognised entry. An empty array yields 0, and a
		/// repeated entry sets its bit only once.
		/// </summary>
		internal static SSHCipherAlgorithm Convert(CipherAlgorithm[] algorithms)
		{
			SSHCipherAlgorithm result = 0;
			foreach (CipherAlgorithm algorithm in algorithms)
			{
				// Values with no matching case add nothing to the result and raise no error.
				switch (algorithm)
				{
					case CipherAlgorithm.TripleDES:
						result |= SSHCipherAlgorithm.TripleDES;
						break;
					case CipherAlgorithm.Blowfish:
						result |= SSHCipherAlgorithm.Blowfish;
						break;
					case CipherAlgorithm.AES128:
						result |= SSHCipherAlgorithm.AES128;
						break;
					case CipherAlgorithm.AES192:
						result |= SSHCipherAlgorithm.AES192;
						break;
					case CipherAlgorithm.AES256:
						result |= SSHCipherAlgorithm.AES256;
						break;
					case CipherAlgorithm.AES_CTR_128:
						result |= SSHCipherAlgorithm.AES_CTR_128;
						break;
					case CipherAlgorithm.AES_CTR_192:
						result |= SSHCipherAlgorithm.AES_CTR_192;
						break;
					case CipherAlgorithm.AES_CTR_256:
						result |= SSHCipherAlgorithm.AES_CTR_256;
						break;
					case CipherAlgorithm.AES_GCM_128:
						result |= SSHCipherAlgorithm.AES_GCM_128;
						break;
					case CipherAlgorithm.AES_GCM_256:
						result |= SSHCipherAlgorithm.AES_GCM_256;
						break;
				}
			}
			return result;
		}

		/// <summary>
		/// Tests each flag in a fixed order: Blowfish, then TripleDES, then the AES variants. The
		/// array order therefore comes from these checks and not from how the flags were built. A
		/// value of 0 gives an empty array.
		/// </summary>
		internal static CipherAlgorithm[] Convert(SSHCipherAlgorithm algorithms)
		{
			List<CipherAlgorithm> list = new List<CipherAlgorithm>();
			if ((algorithms & SSHCipherAlgorithm.Blowfish) != 0)
				list.Add(CipherAlgorithm.Blowfish);
			if ((algorithms & SSHCipherAlgorithm.TripleDES) != 0)
				list.Add(CipherAlgorithm.TripleDES);
			if ((algorithms & SSHCipherAlgorithm.AES128) != 0)
				list.Add(CipherAlgorithm.AES128);
			if ((algorithms & SSHCipherAlgorithm.AES192) != 0)
				list.Add(CipherAlgorithm.AES192);
			if ((algorithms & SSHCipherAlgorithm.AES256) != 0)
				list.Add(CipherAlgorithm.AES256);
			if ((algorithms & SSHCipherAlgorithm.AES_CTR_128) != 0)
				list.Add(CipherAlgorithm.AES_CTR_128);
			if ((algorithms & SSHCipherAlgorithm.AES_CTR_192) != 0)
				list.Add(CipherAlgorithm.AES_CTR_192);
			if ((algorithms & SSHCipherAlgorithm.AES_CTR_256) != 0)
				list.Add(CipherAlgorithm.AES_CTR_256);
			if ((algorithms & SSHCipherAlgorithm.AES_GCM_128) != 0)
				list.Add(CipherAlgorithm.AES_GCM_128);
			if ((algorithms & SSHCipherAlgorithm.AES_GCM_256) != 0)
				list.Add(CipherAlgorithm.AES_GCM_256);
			return list.ToArray();
		}
	}
}
