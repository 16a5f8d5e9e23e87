/*
 * Translates MAC selections between a MACAlgorithm array and an SSHMACAlgorithm flag set. The two
 * enums spell the plain MD5 and SHA-1 members differently (HMAC_MD5 versus HMACMD5, HMAC_SHA1
 * versus HMACSHA1), so each pair is mapped by hand.
 */
using System.Collections.Generic;
using EnterpriseDT.Net.Ssh;
using MACAlgorithm = EnterpriseDT.Net.Ssh.Tallelio.SSHC.MACAlgorithm;

namespace MacAlgorithmMapping
{
	internal class MacAlgorithmConverter
	{
		/// <summary>
		/// ORs in one flag per recognised entry. An empty array gives 0, duplicates set their bit
		/// once, and unmatched values are ignored.
		/// </summary>
		internal static SSHMACAlgorithm CombineMacAlgorithms(MACAlgorithm[] algorithms)
		{
			SSHMACAlgorithm result = 0;
			foreach (MACAlgorithm algorithm in algorithms)
			{
				switch (algorithm)
				{
					case MACAlgorithm.HMAC_MD5:
						result |= SSHMACAlgorithm.HMACMD5;
						break;
					case MACAlgorithm.HMAC_MD5_96:
						result |= SSHMACAlgorithm.HMAC_MD5_96;
						break;
					case MACAlgorithm.HMAC_SHA1:
						result |= SSHMACAlgorithm.HMACSHA1;
						break;
					case MACAlgorithm.HMAC_SHA1_96:
						result |= SSHMACAlgorithm.HMAC_SHA1_96;
						break;
					case MACAlgorithm.HMAC_SHA2_256:
						result |= SSHMACAlgorithm.HMAC_SHA2_256;
						break;
					case MACAlgorithm.HMAC_SHA2_512:
						result |= SSHMACAlgorithm.HMAC_SHA2_512;
						break;
					case MACAlgorithm.HMAC_SHA2_256_ETM:
						result |= SSHMACAlgorithm.HMAC_SHA2_256_ETM;
						break;
					case MACAlgorithm.HMAC_SHA2_512_ETM:
						result |= SSHMACAlgorithm.HMAC_SHA2_512_ETM;
						break;
				}
			}
			return result;
		}

		/// <summary>
		/// Rebuilds the array in the fixed order of the checks below: MD5 variants, SHA-1 variants,
		/// SHA-2, then the ETM forms. This order holds whatever order the flags were combined from,
		/// and 0 yields an empty array.
		/// </summary>
		internal static MACAlgorithm[] SplitMacAlgorithms(SSHMACAlgorithm algorithms)
		{
			List<MACAlgorithm> list = new List<MACAlgorithm>();
			if ((algorithms & SSHMACAlgorithm.HMACMD5) != 0)
				list.Add(MACAlgorithm.HMAC_MD5);
			if ((algorithms & SSHMACAlgorithm.HMAC_MD5_96) != 0)
				list.Add(MACAlgorithm.HMAC_MD5_96);
			if ((algorithms & SSHMACAlgorithm.HMACSHA1) != 0)
				list.Add(MACAlgorithm.HMAC_SHA1);
			if ((algorithms & SSHMACAlgorithm.HMAC_SHA1_96) != 0)
				list.Add(MACAlgorithm.HMAC_SHA1_96);
			if ((algorithms & SSHMACAlgorithm.HMAC_SHA2_256) != 0)
				list.Add(MACAlgorithm.HMAC_SHA2_256);
			if ((algorithms & SSHMACAlgorithm.HMAC_SHA2_512) != 0)
				list.Add(MACAlgorithm.HMAC_SHA2_512);
			if ((algorithms & SSHMACAlgorithm.HMAC_SHA2_256_ETM) != 0)
				list.Add(MACAlgorithm.HMAC_SHA2_256_ETM);
			if ((algorithms & SSHMACAlgorithm.HMAC_SHA2_512_ETM) != 0)
				list.Add(MACAlgorithm.HMAC_SHA2_512_ETM);
			return list.ToArray();
		}
	}
}
