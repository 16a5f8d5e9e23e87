/*
 * Converts host key algorithm choices between a PublicKeyAlgorithm array and an
 * SSHPublicKeyAlgorithm flag mask. The array direction ORs in one flag per matching element. The
 * mask direction lists the set flags in a fixed sequence, with a special case that moves RSA to
 * the front.
 */
namespace EnterpriseDT.Net.Ssh {
using System;
using System.Collections;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

  internal class PublicKeyAlgorithmConverter {
  
    /// <summary>
    /// An empty array yields zero, repeated entries do no harm, and a value with no matching check
    /// is ignored.
    /// </summary>
    internal static SSHPublicKeyAlgorithm Convert(PublicKeyAlgorithm[] alg) {
        SSHPublicKeyAlgorithm mask = (SSHPublicKeyAlgorithm) 0;
        for ( int i = 0; i < alg.Length; i++) {
            if (alg[i] == PublicKeyAlgorithm.DSA)
                mask |= SSHPublicKeyAlgorithm.DSA;
            if (alg[i] == PublicKeyAlgorithm.RSA)
                mask |= SSHPublicKeyAlgorithm.RSA;
            if (alg[i] == PublicKeyAlgorithm.ECDSAsha2Nistp256)
                mask |= SSHPublicKeyAlgorithm.ECDSAsha2Nistp256;
            if (alg[i] == PublicKeyAlgorithm.ECDSAsha2Nistp384)
                mask |= SSHPublicKeyAlgorithm.ECDSAsha2Nistp384;
            if (alg[i] == PublicKeyAlgorithm.ECDSAsha2Nistp521)
                mask |= SSHPublicKeyAlgorithm.ECDSAsha2Nistp521;
            if (alg[i] == PublicKeyAlgorithm.Ed25519)
                mask |= SSHPublicKeyAlgorithm.Ed25519;
            if (alg[i] == PublicKeyAlgorithm.RSA_SHA2_256)
                mask |= SSHPublicKeyAlgorithm.RSA_sha2_256;
            if (alg[i] == PublicKeyAlgorithm.RSA_SHA2_512)
                mask |= SSHPublicKeyAlgorithm.RSA_sha2_512;
        }
        return mask;
    }

    internal static PublicKeyAlgorithm[] Convert(SSHPublicKeyAlgorithm alg) {
        ArrayList alglist = new ArrayList();
        bool RSAPrefer = false;
        // This is exact equality, not a bit test. Any other mask, even one with the RSA bit set,
        // keeps RSA after the ECDSA, Ed25519 and DSA entries.
        if (alg == SSHPublicKeyAlgorithm.AllPreferRSA) {
            RSAPrefer = true;        
            alglist.Add(PublicKeyAlgorithm.RSA);
        }

        if ((alg & SSHPublicKeyAlgorithm.ECDSAsha2Nistp256) != 0)
            alglist.Add(PublicKeyAlgorithm.ECDSAsha2Nistp256);
        if ((alg & SSHPublicKeyAlgorithm.ECDSAsha2Nistp384) != 0)
            alglist.Add(PublicKeyAlgorithm.ECDSAsha2Nistp384);
        if ((alg & SSHPublicKeyAlgorithm.ECDSAsha2Nistp521) != 0)
            alglist.Add(PublicKeyAlgorithm.ECDSAsha2Nistp521);
        if ((alg & SSHPublicKeyAlgorithm.Ed25519) != 0)
            alglist.Add(PublicKeyAlgorithm.Ed25519);
        if ((alg & SSHPublicKeyAlgorithm.DSA) != 0)
            alglist.Add(PublicKeyAlgorithm.DSA);
        // RSAPrefer keeps this check from adding RSA again once it has been placed first.
        if ((alg & SSHPublicKeyAlgorithm.RSA) != 0 && RSAPrefer == false)
            alglist.Add(PublicKeyAlgorithm.RSA);        
        // The RSA SHA-2 entries stay at the end in both cases. With AllPreferRSA the list runs
        // RSA, the ECDSA curves, Ed25519, DSA, then the SHA-2 RSA variants, for whichever of those
        // bits that value sets.
        if ((alg & SSHPublicKeyAlgorithm.RSA_sha2_256) != 0)
            alglist.Add(PublicKeyAlgorithm.RSA_SHA2_256);        
        if ((alg & SSHPublicKeyAlgorithm.RSA_sha2_512) != 0)
            alglist.Add(PublicKeyAlgorithm.RSA_SHA2_512);        


        return(PublicKeyAlgorithm[])alglist.ToArray(typeof(PublicKeyAlgorithm));
    }

    }
}
