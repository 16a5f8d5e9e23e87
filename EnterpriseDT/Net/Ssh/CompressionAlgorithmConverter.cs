/*
 * Turns a compression flag mask into an ordered CompressionAlgorithm array, with None ahead of
 * Zlib unless the mask is exactly AllPreferZlib.
 */
namespace EnterpriseDT.Net.Ssh {
using System;
using System.Collections;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

  internal class CompressionAlgorithmConverter {
  
    internal static CompressionAlgorithm[] Convert(SSHCompressionAlgorithm alg) {
        ArrayList alglist = new ArrayList();
        bool ZlibPrefer = false;
        // This is exact equality, not a bit test, so only AllPreferZlib moves Zlib to the front.
        // The flag then keeps the later Zlib check from adding it again.
        if ( alg == SSHCompressionAlgorithm.AllPreferZlib) {
            ZlibPrefer = true;
            alglist.Add(CompressionAlgorithm.Zlib);
        }
        if ((alg & SSHCompressionAlgorithm.None) != 0)
            alglist.Add(CompressionAlgorithm.None);
        if ((alg & SSHCompressionAlgorithm.Zlib) != 0 && ZlibPrefer == false)
            alglist.Add(CompressionAlgorithm.Zlib);
        return(CompressionAlgorithm[])alglist.ToArray(typeof(CompressionAlgorithm));
    }

    }
}
