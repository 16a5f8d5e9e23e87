/*
 * Translates between this library's SslAlgorithms flag set and Bouncy Castle TLS cipher suite
 * codes, and from a suite code back to the name of its constant. Both methods are static and keep
 * no state between calls, so they need no setup and can be called in any order.
 */
using System.Collections.Generic;
using System.Reflection;
using Org.BouncyCastle.Tls;
using EnterpriseDT.Mentalis.Security.Ssl;

namespace CipherSuiteLookup {
    internal class CipherSuiteConverter {
        /// <summary>
        /// Scans the public static fields of CipherSuite and keeps only int constants (IsLiteral
        /// and not IsInitOnly), comparing each value with the argument. The name of the first
        /// matching field is returned, and a code with no matching constant yields null rather than
        /// an exception. The scan is linear and repeats on every call.
        /// </summary>
        public static string GetCipherSuiteName(int value) {
            foreach (FieldInfo field in typeof(CipherSuite).GetFields(BindingFlags.Public | BindingFlags.Static)) {
                if (field.IsLiteral && !field.IsInitOnly && field.FieldType == typeof(int)) {
                    if ((int)field.GetValue(null) == value) {
                        return field.Name;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Each known flag is tested against the mask in turn, and its suite code is appended when
        /// set. The array therefore follows the order of these checks, not the order of the flag
        /// bits. For example, a value holding RSA_AES_128_SHA and TLS_AES_128_GCM_SHA256 yields the
        /// TLS_AES_128_GCM_SHA256 code first. A zero value gives an empty array, and flags not
        /// tested here are dropped without notice.
        /// </summary>
        public static int[] ToCipherSuiteCodes(SslAlgorithms value) {
            List<int> suites = new List<int>();
            int flags = (int)value;

            // A test passes when the flag shares any bit with the mask, so a flag member spanning
            // several bits matches if any one of them is set.
            if ((flags & (int)SslAlgorithms.TLS_AES_128_GCM_SHA256) != 0) { suites.Add(CipherSuite.TLS_AES_128_GCM_SHA256); }
            if ((flags & (int)SslAlgorithms.TLS_AES_256_GCM_SHA384) != 0) { suites.Add(CipherSuite.TLS_AES_256_GCM_SHA384); }
            if ((flags & (int)SslAlgorithms.TLS_CHACHA20_POLY1305_SHA256) != 0) { suites.Add(CipherSuite.TLS_CHACHA20_POLY1305_SHA256); }

            if ((flags & (int)SslAlgorithms.TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256) != 0) { suites.Add(CipherSuite.TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256); }
            if ((flags & (int)SslAlgorithms.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256) != 0) { suites.Add(CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256); }
            if ((flags & (int)SslAlgorithms.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384) != 0) { suites.Add(CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384); }
            if ((flags & (int)SslAlgorithms.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256) != 0) { suites.Add(CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256); }
            if ((flags & (int)SslAlgorithms.TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384) != 0) { suites.Add(CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384); }
            if ((flags & (int)SslAlgorithms.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA) != 0) { suites.Add(CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA); }
            if ((flags & (int)SslAlgorithms.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA) != 0) { suites.Add(CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA); }

            if ((flags & (int)SslAlgorithms.RSA_AES_128_GCM_SHA256) != 0) { suites.Add(CipherSuite.TLS_RSA_WITH_AES_128_GCM_SHA256); }
            if ((flags & (int)SslAlgorithms.RSA_AES_256_GCM_SHA384) != 0) { suites.Add(CipherSuite.TLS_RSA_WITH_AES_256_GCM_SHA384); }
            if ((flags & (int)SslAlgorithms.DHE_RSA_AES_128_GCM_SHA256) != 0) { suites.Add(CipherSuite.TLS_DHE_RSA_WITH_AES_128_GCM_SHA256); }
            if ((flags & (int)SslAlgorithms.DHE_RSA_AES_256_GCM_SHA384) != 0) { suites.Add(CipherSuite.TLS_DHE_RSA_WITH_AES_256_GCM_SHA384); }
            if ((flags & (int)SslAlgorithms.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256) != 0) { suites.Add(CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256); }
            if ((flags & (int)SslAlgorithms.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384) != 0) { suites.Add(CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384); }

            // Flag names with no mode, such as DHE_RSA_AES_128_SHA, map to the CBC suites of the
            // same key exchange and hash.
            if ((flags & (int)SslAlgorithms.DHE_RSA_AES_128_SHA) != 0) { suites.Add(CipherSuite.TLS_DHE_RSA_WITH_AES_128_CBC_SHA); }
            if ((flags & (int)SslAlgorithms.DHE_RSA_AES_128_SHA256) != 0) { suites.Add(CipherSuite.TLS_DHE_RSA_WITH_AES_128_CBC_SHA256); }
            if ((flags & (int)SslAlgorithms.DHE_RSA_AES_256_SHA) != 0) { suites.Add(CipherSuite.TLS_DHE_RSA_WITH_AES_256_CBC_SHA); }
            if ((flags & (int)SslAlgorithms.DHE_RSA_AES_256_SHA256) != 0) { suites.Add(CipherSuite.TLS_DHE_RSA_WITH_AES_256_CBC_SHA256); }

            if ((flags & (int)SslAlgorithms.RSA_AES_128_SHA) != 0) { suites.Add(CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA); }
            if ((flags & (int)SslAlgorithms.RSA_AES_128_SHA256) != 0) { suites.Add(CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA256); }
            if ((flags & (int)SslAlgorithms.RSA_AES_256_SHA256) != 0) { suites.Add(CipherSuite.TLS_RSA_WITH_AES_256_CBC_SHA256); }
            if ((flags & (int)SslAlgorithms.RSA_AES_256_SHA) != 0) { suites.Add(CipherSuite.TLS_RSA_WITH_AES_256_CBC_SHA); }

            return suites.ToArray();
        }
    }
}
