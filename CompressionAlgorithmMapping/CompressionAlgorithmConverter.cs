/*
 * Turns an SSHCompressionAlgorithm flag value into an ordered CompressionAlgorithm array with one
 * entry per set flag. By default None comes before Zlib.
 */
using System.Collections.Generic;
using EnterpriseDT.Net.Ssh;
using CompressionAlgorithm = EnterpriseDT.Net.Ssh.Tallelio.SSHC.CompressionAlgorithm;

namespace CompressionAlgorithmMapping
{
	internal class CompressionAlgorithmConverter
	{
		internal static CompressionAlgorithm[] SplitCompressionAlgorithms(SSHCompressionAlgorithm algorithms)
		{
			List<CompressionAlgorithm> list = new List<CompressionAlgorithm>();
			bool zlibFirst = false;
			// This is an exact equality test, not a bit test. Only the AllPreferZlib value itself
			// puts Zlib first; the later Zlib check is then skipped so Zlib is not added twice.
			if (algorithms == SSHCompressionAlgorithm.AllPreferZlib)
			{
				zlibFirst = true;
				list.Add(CompressionAlgorithm.Zlib);
			}
			if ((algorithms & SSHCompressionAlgorithm.None) != 0)
				list.Add(CompressionAlgorithm.None);
			if ((algorithms & SSHCompressionAlgorithm.Zlib) != 0 && !zlibFirst)
				list.Add(CompressionAlgorithm.Zlib);
			return list.ToArray();
		}
	}
}
