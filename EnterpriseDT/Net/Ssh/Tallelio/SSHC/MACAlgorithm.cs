/*
 * Names MAC algorithms as a plain enum numbered from zero: HMAC_SHA1 is 0, HMAC_NONE 8.
 */
#nullable enable

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHC
{
#pragma warning disable 1591
    public enum MACAlgorithm 
    {
        HMAC_SHA1,
        HMAC_MD5,
        HMAC_SHA1_96,
        HMAC_MD5_96,
        HMAC_SHA2_256,
        HMAC_SHA2_512,
        HMAC_SHA2_256_ETM,
        HMAC_SHA2_512_ETM,
        HMAC_NONE
    }
#pragma warning restore 1591
}
