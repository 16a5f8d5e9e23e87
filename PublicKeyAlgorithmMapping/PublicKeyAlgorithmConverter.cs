/*
 * Translates public key algorithm selections between a PublicKeyAlgorithm array and an
 * SSHPublicKeyAlgorithm flag set, in both directions. The RSA SHA-2 members differ only in letter
 * case between the two enums.
 */
using System.Collections.Generic;
using EnterpriseDT.Net.Ssh;
using PublicKeyAlgorithm = EnterpriseDT.Net.Ssh.Tallelio.SSHC.PublicKeyAlgorithm;

namespace PublicKeyAlgorithmMapping
{
	internal class PublicKeyAlgorithmConverter
	{
		/// <summary>
		/// ORs in one flag per recognised entry. Empty input gives 0, and unmatched values add
		/// nothing.
		/// </summary>
		internal static SSHPublicKeyAlgorithm CombinePublicKeyAlgorithms(PublicKeyAlgorithm[] algorithms)
		{
			SSHPublicKeyAlgorithm result = 0;
			foreach (PublicKeyAlgorithm algorithm in algorithms)
			{
				switch (algorithm)
				{
					case PublicKeyAlgorithm.DSA:
						result |= SSHPublicKeyAlgorithm.DSA;
						break;
					case PublicKeyAlgorithm.RSA:
						result |= SSHPublicKeyAlgorithm.RSA;
						break;
					case PublicKeyAlgorithm.ECDSAsha2Nistp256:
						result |= SSHPublicKeyAlgorithm.ECDSAsha2Nistp256;
						break;
					case PublicKeyAlgorithm.ECDSAsha2Nistp384:
						result |= SSHPublicKeyAlgorithm.ECDSAsha2Nistp384;
						break;
					case PublicKeyAlgorithm.ECDSAsha2Nistp521:
						result |= SSHPublicKeyAlgorithm.ECDSAsha2Nistp521;
						break;
					case PublicKeyAlgorithm.Ed25519:
						result |= SSHPublicKeyAlgorithm.Ed25519;
						break;
					case PublicKeyAlgorithm.RSA_SHA2_256:
						result |= SSHPublicKeyAlgorithm.RSA_sha2_256;
						break;
					case PublicKeyAlgorithm.RSA_SHA2_512:
						result |= SSHPublicKeyAlgorithm.RSA_sha2_512;
						break;
				}
			}
			return result;
		}

		internal static PublicKeyAlgorithm[] SplitPublicKeyAlgorithms(SSHPublicKeyAlgorithm algorithms)
		{
			List<PublicKeyAlgorithm> list = new List<PublicKeyAlgorithm>();
			bool rsaFirst = false;
			// Only an exact match with AllPreferRSA moves RSA to the front. The rsaFirst flag
			// stops the later RSA check from adding it a second time.
			if (algorithms == SSHPublicKeyAlgorithm.AllPreferRSA)
			{
				rsaFirst = true;
				list.Add(PublicKeyAlgorithm.RSA);
			}
			// Otherwise the order is ECDSA on curves 256, 384 and 521, then Ed25519, DSA, RSA, and
			// RSA with SHA-256 and SHA-512. For example, DSA plus Ed25519 gives {Ed25519, DSA}.
			if ((algorithms & SSHPublicKeyAlgorithm.ECDSAsha2Nistp256) != 0)
				list.Add(PublicKeyAlgorithm.ECDSAsha2Nistp256);
			if ((algorithms & SSHPublicKeyAlgorithm.ECDSAsha2Nistp384) != 0)
				list.Add(PublicKeyAlgorithm.ECDSAsha2Nistp384);
			if ((algorithms & SSHPublicKeyAlgorithm.ECDSAsha2Nistp521) != 0)
				list.Add(PublicKeyAlgorithm.ECDSAsha2Nistp521);
			if ((algorithms & SSHPublicKeyAlgorithm.Ed25519) != 0)
				list.Add(PublicKeyAlgorithm.Ed25519);
			if ((algorithms & SSHPublicKeyAlgorithm.DSA) != 0)
				list.Add(PublicKeyAlgorithm.DSA);
			if ((algorithms & SSHPublicKeyAlgorithm.RSA) != 0 && !rsaFirst)
				list.Add(PublicKeyAlgorithm.RSA);
			if ((algorithms & SSHPublicKeyAlgorithm.RSA_sha2_256) != 0)
				list.Add(PublicKeyAlgorithm.RSA_SHA2_256);
			if ((algorithms & SSHPublicKeyAlgorithm.RSA_sha2_512) != 0)
				list.Add(PublicKeyAlgorithm.RSA_SHA2_512);
			return list.ToArray();
		}
	}
}
