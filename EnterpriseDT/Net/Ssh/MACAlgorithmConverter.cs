/*
 * Maps MAC algorithm choices between a MACAlgorithm array and an SSHMACAlgorithm flag mask, with
 * one overload for each direction. Both overloads pair the same eight values, although several
 * names differ between the two enums, such as HMAC_MD5 and HMACMD5.
 */
namespace EnterpriseDT.Net.Ssh {
using System;
using System.Collections;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

internal class MACAlgorithmConverter {
    
    /// <summary>
    /// An empty array gives a zero mask, a duplicate sets the same bit again, and an unmatched
    /// value is dropped. A null array throws on Length.
    /// </summary>
    internal static SSHMACAlgorithm Convert(MACAlgorithm[] alg) {
        SSHMACAlgorithm mask = (SSHMACAlgorithm) 0;
        for ( int i = 0; i < alg.Length; i++) {
            if (alg[i] == MACAlgorithm.HMAC_MD5)
                mask |= SSHMACAlgorithm.HMACMD5;
            if (alg[i] == MACAlgorithm.HMAC_MD5_96)
                mask |= SSHMACAlgorithm.HMAC_MD5_96;
            if (alg[i] == MACAlgorithm.HMAC_SHA1)
                mask |= SSHMACAlgorithm.HMACSHA1;
            if (alg[i] == MACAlgorithm.HMAC_SHA1_96)
                mask |= SSHMACAlgorithm.HMAC_SHA1_96;
            if (alg[i] == MACAlgorithm.HMAC_SHA2_256)
                mask |= SSHMACAlgorithm.HMAC_SHA2_256;
            if (alg[i] == MACAlgorithm.HMAC_SHA2_512)
                mask |= SSHMACAlgorithm.HMAC_SHA2_512;
            if (alg[i] == MACAlgorithm.HMAC_SHA2_256_ETM)
                mask |= SSHMACAlgorithm.HMAC_SHA2_256_ETM;
            if (alg[i] == MACAlgorithm.HMAC_SHA2_512_ETM)
                mask |= SSHMACAlgorithm.HMAC_SHA2_512_ETM;
        }
        return mask;
    }

    /// <summary>
    /// Lists the set flags in the fixed sequence of these tests, MD5 variants first and the ETM
    /// variants last, whatever order built the mask. A zero mask gives an empty array.
    /// </summary>
    internal static MACAlgorithm[] Convert(SSHMACAlgorithm alg) {
        ArrayList alglist = new ArrayList();
        if ((alg & SSHMACAlgorithm.HMACMD5) != 0)
            alglist.Add(MACAlgorithm.HMAC_MD5);
        if ((alg & SSHMACAlgorithm.HMAC_MD5_96) != 0)
            alglist.Add(MACAlgorithm.HMAC_MD5_96);
        if ((alg & SSHMACAlgorithm.HMACSHA1) != 0)
            alglist.Add(MACAlgorithm.HMAC_SHA1);
        if ((alg & SSHMACAlgorithm.HMAC_SHA1_96) != 0)
            alglist.Add(MACAlgorithm.HMAC_SHA1_96);
        if ((alg & SSHMACAlgorithm.HMAC_SHA2_256) != 0)
            alglist.Add(MACAlgorithm.HMAC_SHA2_256);
        if ((alg & SSHMACAlgorithm.HMAC_SHA2_512) != 0)
            alglist.Add(MACAlgorithm.HMAC_SHA2_512);
        if ((alg & SSHMACAlgorithm.HMAC_SHA2_256_ETM) != 0)
            alglist.Add(MACAlgorithm.HMAC_SHA2_256_ETM);
        if ((alg & SSHMACAlgorithm.HMAC_SHA2_512_ETM) != 0)
            alglist.Add(MACAlgorithm.HMAC_SHA2_512_ETM);

        // The typed ToArray overload is what makes the cast to MACAlgorithm[] valid.
        return(MACAlgorithm[])alglist.ToArray(typeof (MACAlgorithm));

    }
  }
}
