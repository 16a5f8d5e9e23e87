/*
 * Translates key exchange selections between a KeyExchangeMethod array and an SSHKeyExchangeMethod
 * flag set. CombineKeyExchangeMethods folds an array into flags, and SplitKeyExchangeMethods
 * expands flags back into an array. Because flags carry no order, the split lists methods in its
 * own fixed sequence. A combine followed by a split can therefore reorder the input or drop
 * duplicates.
 */
using System.Collections.Generic;
using EnterpriseDT.Net.Ssh;
using KeyExchangeMethod = EnterpriseDT.Net.Ssh.Tallelio.SSHC.KeyExchangeMethod;

namespace KeyExchangeMapping
{
	internal class KeyExchangeConverter
	{
		/// <summary>
		/// Starts from 0 and ORs in one flag per recognised method, so an empty array returns 0 and
		/// duplicates collapse. For example, {Group14Sha1, ECDHsha2Nistp256, Group14Sha1} yields
		/// just those two bits.
		/// </summary>
		internal static SSHKeyExchangeMethod CombineKeyExchangeMethods(KeyExchangeMethod[] methods)
		{
			SSHKeyExchangeMethod result = 0;
			foreach (KeyExchangeMethod method in methods)
			{
				// A method with no matching case contributes nothing and raises no error.
				switch (method)
				{
					case KeyExchangeMethod.DiffieHellmanGroupExchangeSha1:
						result |= SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha1;
						break;
					case KeyExchangeMethod.DiffieHellmanGroupExchangeSha256:
						result |= SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha256;
						break;
					case KeyExchangeMethod.DiffieHellmanGroup1Sha1:
						result |= SSHKeyExchangeMethod.DiffieHellmanGroup1Sha1;
						break;
					case KeyExchangeMethod.DiffieHellmanGroup14Sha1:
						result |= SSHKeyExchangeMethod.DiffieHellmanGroup14Sha1;
						break;
					case KeyExchangeMethod.DiffieHellmanGroup14Sha256:
						result |= SSHKeyExchangeMethod.DiffieHellmanGroup14Sha256;
						break;
					case KeyExchangeMethod.DiffieHellmanGroup15Sha512:
						result |= SSHKeyExchangeMethod.DiffieHellmanGroup15Sha512;
						break;
					case KeyExchangeMethod.DiffieHellmanGroup16Sha512:
						result |= SSHKeyExchangeMethod.DiffieHellmanGroup16Sha512;
						break;
					case KeyExchangeMethod.DiffieHellmanGroup17Sha512:
						result |= SSHKeyExchangeMethod.DiffieHellmanGroup17Sha512;
						break;
					case KeyExchangeMethod.DiffieHellmanGroup18Sha512:
						result |= SSHKeyExchangeMethod.DiffieHellmanGroup18Sha512;
						break;
					case KeyExchangeMethod.ECDHsha2Nistp256:
						result |= SSHKeyExchangeMethod.ECDHsha2Nistp256;
						break;
					case KeyExchangeMethod.ECDHsha2Nistp384:
						result |= SSHKeyExchangeMethod.ECDHsha2Nistp384;
						break;
					case KeyExchangeMethod.ECDHsha2Nistp521:
						result |= SSHKeyExchangeMethod.ECDHsha2Nistp521;
						break;
				}
			}
			return result;
		}

		/// <summary>
		/// Each flag is tested independently, so any combination is handled. A value of 0 returns
		/// an empty array, not null.
		/// </summary>
		internal static KeyExchangeMethod[] SplitKeyExchangeMethods(SSHKeyExchangeMethod methods)
		{
			List<KeyExchangeMethod> list = new List<KeyExchangeMethod>();
			// The sequence of these tests sets the output order: group 1, group 14 with SHA-1,
			// group exchange with SHA-1 and then SHA-256, group 14 with SHA-256, groups 15 to 18
			// with SHA-512, and finally the three ECDH curves from 256 to 521.
			if ((methods & SSHKeyExchangeMethod.DiffieHellmanGroup1Sha1) != 0)
				list.Add(KeyExchangeMethod.DiffieHellmanGroup1Sha1);
			if ((methods & SSHKeyExchangeMethod.DiffieHellmanGroup14Sha1) != 0)
				list.Add(KeyExchangeMethod.DiffieHellmanGroup14Sha1);
			if ((methods & SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha1) != 0)
				list.Add(KeyExchangeMethod.DiffieHellmanGroupExchangeSha1);
			if ((methods & SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha256) != 0)
				list.Add(KeyExchangeMethod.DiffieHellmanGroupExchangeSha256);
			if ((methods & SSHKeyExchangeMethod.DiffieHellmanGroup14Sha256) != 0)
				list.Add(KeyExchangeMethod.DiffieHellmanGroup14Sha256);
			if ((methods & SSHKeyExchangeMethod.DiffieHellmanGroup15Sha512) != 0)
				list.Add(KeyExchangeMethod.DiffieHellmanGroup15Sha512);
			if ((methods & SSHKeyExchangeMethod.DiffieHellmanGroup16Sha512) != 0)
				list.Add(KeyExchangeMethod.DiffieHellmanGroup16Sha512);
			if ((methods & SSHKeyExchangeMethod.DiffieHellmanGroup17Sha512) != 0)
				list.Add(KeyExchangeMethod.DiffieHellmanGroup17Sha512);
			if ((methods & SSHKeyExchangeMethod.DiffieHellmanGroup18Sha512) != 0)
				list.Add(KeyExchangeMethod.DiffieHellmanGroup18Sha512);
			// Set bits that none of these tests checks produce no entry in the array.
			if ((methods & SSHKeyExchangeMethod.ECDHsha2Nistp256) != 0)
				list.Add(KeyExchangeMethod.ECDHsha2Nistp256);
			if ((methods & SSHKeyExchangeMethod.ECDHsha2Nistp384) != 0)
				list.Add(KeyExchangeMethod.ECDHsha2Nistp384);
			if ((methods & SSHKeyExchangeMethod.ECDHsha2Nistp521) != 0)
				list.Add(KeyExchangeMethod.ECDHsha2Nistp521);
			return list.ToArray();
		}
	}
}
