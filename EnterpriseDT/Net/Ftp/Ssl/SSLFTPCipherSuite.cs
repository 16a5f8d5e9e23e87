/*
 * Lists SSL/TLS cipher suites as bit flags that can be OR-ed together into one selection. Each
 * usable suite owns its own power-of-two bit, from 8 up to 268435456 (bit 28), so any mix fits in
 * an int and bits 1, 2 and 4 stay unused. The retired suites all share the value 0 with NONE, so
 * they add nothing to a mask. SECURE_CIPHERS and ALL_CIPHERS are ready-made unions of these bits.
 */
#nullable enable
using System;

namespace EnterpriseDT.Net.Ftp.Ssl
{
    /// <summary> 
    /// Enumeration of supported cipher suites of SSL/TLS.
    /// </summary>
#pragma warning disable 1591
    [Flags]
    public enum SSLFTPCipherSuite
    {
        NONE = 0,
        /// <summary>
        /// Every obsolete member equals 0, so OR-ing one into a selection leaves it unchanged, and
        /// by the enum's values it names the same thing as NONE.
        /// </summary>
        [Obsolete("No longer available")]
        RSA_RC4_40_MD5 = 0,
        [Obsolete("No longer available")]
        RSA_RC4_128_MD5 = 0,
        [Obsolete("No longer available")]
        RSA_RC4_128_SHA = 0,
        [Obsolete("No longer available")]
        RSA_RC2_40_MD5 = 0,
        [Obsolete("No longer available")]
        RSA_DES_56_SHA = 0,
        [Obsolete("No longer available")]
        RSA_3DES_168_SHA = 0,
        [Obsolete("No longer available")]
        DHE_RSA_DES_SHA = 0,
        [Obsolete("No longer available")]
        DHE_RSA_3DES_SHA = 0,
        [Obsolete("No longer available")]
        ECDHE_RSA_3DES_SHA = 0,
        /// <summary>
        /// Bits are not assigned in line order, so a new suite must take a power of two not already
        /// used here.
        /// </summary>
        DHE_RSA_AES_128_SHA = 8,
        DHE_RSA_AES_256_SHA = 16,
        ECDHE_ECDSA_AES128_GCM_SHA256 = 32,
        ECDHE_ECDSA_CHACHA20_POLY1305 = 64,
        ECDHE_ECDSA_AES256_GCM_SHA384 = 2048,
        ECDHE_ECDSA_AES128_SHA256 = 4096,
        ECDHE_ECDSA_AES256_SHA384 = 8192,
        RSA_AES_128_SHA = 128,
        RSA_AES_256_SHA = 256,
        RSA_AES_128_SHA256 = 512,
        RSA_AES_256_SHA256 = 1024,
        ECDHE_RSA_AES_256_SHA384 = 16384,
        ECDHE_RSA_AES_128_SHA256 = 32768,
        DHE_RSA_AES_128_SHA256 = 65536,
        DHE_RSA_AES_256_SHA256 = 131072,
        ECDHE_RSA_AES_128_SHA = 262144,
        ECDHE_RSA_AES_256_SHA = 524288,
        RSA_AES_128_GCM_SHA256 = 1048576,
        RSA_AES_256_GCM_SHA384 = 2097152,
        DHE_RSA_AES_128_GCM_SHA256 = 4194304,
        DHE_RSA_AES_256_GCM_SHA384 = 8388608,
        ECDHE_RSA_AES_128_GCM_SHA256 = 16777216,
        ECDHE_RSA_AES_256_GCM_SHA384 = 33554432,
        TLS_AES_128_GCM_SHA256 = 67108864,
        TLS_AES_256_GCM_SHA384 = 134217728,
        TLS_CHACHA20_POLY1305_SHA256 = 268435456,
        /// <summary>
        /// Sixteen of the twenty-six non-zero suites. For example, SECURE_CIPHERS &amp;
        /// RSA_AES_128_SHA is 0, because bit 128 is not in this set.
        /// </summary>
        SECURE_CIPHERS = (TLS_CHACHA20_POLY1305_SHA256 | TLS_AES_256_GCM_SHA384 | TLS_AES_128_GCM_SHA256 | ECDHE_RSA_AES_256_GCM_SHA384 | ECDHE_RSA_AES_128_GCM_SHA256 | DHE_RSA_AES_256_GCM_SHA384 | DHE_RSA_AES_128_GCM_SHA256 | DHE_RSA_AES_256_SHA256 | DHE_RSA_AES_128_SHA256 | ECDHE_RSA_AES_128_SHA256 | ECDHE_RSA_AES_256_SHA384 | ECDHE_ECDSA_AES128_GCM_SHA256 | ECDHE_ECDSA_CHACHA20_POLY1305 | ECDHE_ECDSA_AES256_GCM_SHA384 | ECDHE_ECDSA_AES128_SHA256 | ECDHE_ECDSA_AES256_SHA384),
        /// <summary>
        /// Adds the other ten suites to SECURE_CIPHERS, so every non-zero bit above is set;
        /// ALL_CIPHERS &amp; ~SECURE_CIPHERS leaves exactly those ten.
        /// </summary>
        ALL_CIPHERS = (SECURE_CIPHERS | RSA_AES_256_GCM_SHA384 | RSA_AES_128_GCM_SHA256 | ECDHE_RSA_AES_256_SHA | ECDHE_RSA_AES_128_SHA | RSA_AES_256_SHA256 | RSA_AES_128_SHA256 | RSA_AES_256_SHA | RSA_AES_128_SHA | DHE_RSA_AES_256_SHA | DHE_RSA_AES_128_SHA),
    }
#pragma warning restore 1591

}
