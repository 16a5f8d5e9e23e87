/*
 * Translates key exchange choices between a KeyExchangeMethod array and an SSHKeyExchangeMethod
 * bit mask, in both directions. The array-to-mask overload ORs in one flag per recognised element.
 * The mask-to-array overload tests each flag in a fixed sequence. A mask keeps no order, so a
 * round trip reorders the list into that fixed sequence.
 */
namespace EnterpriseDT.Net.Ssh {
using System;
using System.Collections;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

  internal class KeyExchangeMethodConverter {
  
    /// <summary>
    /// Starts from an empty mask, so an empty array yields zero, and a null array throws on Length.
    /// A repeated element sets the same bit again with no effect, and an element that matches none
    /// of the checks adds nothing.
    /// </summary>
    internal static SSHKeyExchangeMethod Convert(KeyExchangeMethod[] alg) {
        SSHKeyExchangeMethod mask = (SSHKeyExchangeMethod) 0;
        for ( int i = 0; i < alg.Length; i++) {
            // These are independent ifs, so their order does not change the result. It only fixes
            // which flag each value maps to.
            if (alg[i] == KeyExchangeMethod.DiffieHellmanGroupExchangeSha1)
                mask |= SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha1;
            if (alg[i] == KeyExchangeMethod.DiffieHellmanGroupExchangeSha256)
                mask |= SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha256;
            if (alg[i] == KeyExchangeMethod.DiffieHellmanGroup1Sha1)
                mask |= SSHKeyExchangeMethod.DiffieHellmanGroup1Sha1;
            if (alg[i] == KeyExchangeMethod.DiffieHellmanGroup14Sha1)
                mask |= SSHKeyExchangeMethod.DiffieHellmanGroup14Sha1;
            if (alg[i] == KeyExchangeMethod.DiffieHellmanGroup14Sha256)
                mask |= SSHKeyExchangeMethod.DiffieHellmanGroup14Sha256;
            if (alg[i] == KeyExchangeMethod.DiffieHellmanGroup15Sha512)
                mask |= SSHKeyExchangeMethod.DiffieHellmanGroup15Sha512;
            if (alg[i] == KeyExchangeMethod.DiffieHellmanGroup16Sha512)
                mask |= SSHKeyExchangeMethod.DiffieHellmanGroup16Sha512;
            if (alg[i] == KeyExchangeMethod.DiffieHellmanGroup17Sha512)
                mask |= SSHKeyExchangeMethod.DiffieHellmanGroup17Sha512;
            if (alg[i] == KeyExchangeMethod.DiffieHellmanGroup18Sha512)
                mask |= SSHKeyExchangeMethod.DiffieHellmanGroup18Sha512;
            if (alg[i] == KeyExchangeMethod.ECDHsha2Nistp256)
                mask |= SSHKeyExchangeMethod.ECDHsha2Nistp256;
            if (alg[i] == KeyExchangeMethod.ECDHsha2Nistp384)
                mask |= SSHKeyExchangeMethod.ECDHsha2Nistp384;
            if (alg[i] == KeyExchangeMethod.ECDHsha2Nistp521)
                mask |= SSHKeyExchangeMethod.ECDHsha2Nistp521;
        }
        return mask;
    }

    /// <summary>
    /// The output order comes from the sequence of tests below, not from bit values or from the
    /// order that built the mask. For example, a mask built from [ECDHsha2Nistp256,
    /// DiffieHellmanGroup14Sha1] comes back as [DiffieHellmanGroup14Sha1, ECDHsha2Nistp256]. A zero
    /// mask gives an empty array.
    /// </summary>
    internal static KeyExchangeMethod[] Convert(SSHKeyExchangeMethod alg) {
        ArrayList alglist = new ArrayList();
      
        // Group1 and Group14 SHA-1 are listed ahead of group exchange here. The other overload
        // tests group exchange first, but that order has no effect on a mask.
        if ((alg & SSHKeyExchangeMethod.DiffieHellmanGroup1Sha1) != 0)
            alglist.Add(KeyExchangeMethod.DiffieHellmanGroup1Sha1);
        if ((alg & SSHKeyExchangeMethod.DiffieHellmanGroup14Sha1) != 0)
            alglist.Add(KeyExchangeMethod.DiffieHellmanGroup14Sha1);
        if ((alg & SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha1) != 0)
            alglist.Add(KeyExchangeMethod.DiffieHellmanGroupExchangeSha1);
        if ((alg & SSHKeyExchangeMethod.DiffieHellmanGroupExchangeSha256) != 0)
            alglist.Add(KeyExchangeMethod.DiffieHellmanGroupExchangeSha256);
        if ((alg & SSHKeyExchangeMethod.DiffieHellmanGroup14Sha256) != 0)
            alglist.Add(KeyExchangeMethod.DiffieHellmanGroup14Sha256);
        if ((alg & SSHKeyExchangeMethod.DiffieHellmanGroup15Sha512) != 0)
            alglist.Add(KeyExchangeMethod.DiffieHellmanGroup15Sha512);
        if ((alg & SSHKeyExchangeMethod.DiffieHellmanGroup16Sha512) != 0)
            alglist.Add(KeyExchangeMethod.DiffieHellmanGroup16Sha512);
        if ((alg & SSHKeyExchangeMethod.DiffieHellmanGroup17Sha512) != 0)
            alglist.Add(KeyExchangeMethod.DiffieHellmanGroup17Sha512);
        if ((alg & SSHKeyExchangeMethod.DiffieHellmanGroup18Sha512) != 0)
            alglist.Add(KeyExchangeMethod.DiffieHellmanGroup18Sha512);
        if ((alg & SSHKeyExchangeMethod.ECDHsha2Nistp256) != 0)
            alglist.Add(KeyExchangeMethod.ECDHsha2Nistp256);
        if ((alg & SSHKeyExchangeMethod.ECDHsha2Nistp384) != 0)
            alglist.Add(KeyExchangeMethod.ECDHsha2Nistp384);
        if ((alg & SSHKeyExchangeMethod.ECDHsha2Nistp521) != 0)
            alglist.Add(KeyExchangeMethod.ECDHsha2Nistp521);
        // ToArray with the element type returns a typed array, which is what makes the cast to
        // KeyExchangeMethod[] valid.
        return(KeyExchangeMethod[])alglist.ToArray(typeof(KeyExchangeMethod));    
    }

  }
}
