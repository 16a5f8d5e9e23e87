using Org.BouncyCastle.Tls;
using EnterpriseDT.Mentalis.Security.Ssl;
using System;

namespace SessionStore
{
    /// <summary>
    /// Pairs a TlsSession with a host name and a creation time. Validity counts from creation, not
    /// from the last use.
    /// </summary>
    internal class CachedSession
    {
        private DateTime createdUtc;
        private TlsSession session;
        private string hostName;
        private bool extendedLifetime;
        /// <summary>
        /// -1 means the entry has no lifetime of its own. The value is used only when the entry is
        /// extended and the value is greater than 0.
        /// </summary>
        private long lifetimeSeconds = -1;

        internal CachedSession(TlsSession session, string hostName)
        {
            createdUtc = DateTime.UtcNow;
            this.session = session;
            this.hostName = hostName;
            extendedLifetime = false;
        }
        /// <summary>
        /// The third argument selects the extended timeout. The lifetime caps that timeout only for
        /// extended entries.
        /// </summary>
        internal CachedSession(TlsSession session, string hostName, bool b_new, long lifetime) : this(session, hostName)
        {
            extendedLifetime = b_new;
            lifetimeSeconds = lifetime;
        }

        private byte[] CopyBytes(byte[] bytes)
        {
            if (bytes == null)
                return null;
            byte[] result = new byte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }

        /// <summary>
        /// Returns a value indicating whether the current session is still valid (created within
        /// the timeout period).
        /// </summary>
        /// <returns>
        /// <b>True</b> if the session has not expired, <b>false</b> otherwise.
        /// </returns>
        internal bool IsValid()
        {
            DateTime now = DateTime.UtcNow;
            DateTime lastAccessUtc = (createdUtc.Kind == DateTimeKind.Utc) ? createdUtc : createdUtc.ToUniversalTime();
            // take the shorter of the session timeout and the given lifetime.
            int timeout = IsExtendedLifetime() ? SSLSessionCache.GetServerTimeout() : SSLSessionCache.GetClientTimeout();
            // A negative timeout is treated as zero, so such an entry expires at the moment it is
            // created.
            if (timeout < 0)
                timeout = 0;
            DateTime dt = lastAccessUtc.AddSeconds(timeout);
            DateTime limit = dt;
            if (IsExtendedLifetime() && lifetimeSeconds > 0)
            {
                DateTime limit1 = lastAccessUtc.AddSeconds(lifetimeSeconds);
                // With a 86400 s timeout and a 3600 s lifetime, the entry expires 3600 s after
                // creation. With a 100000 s lifetime, it expires after 86400 s.
                limit = limit1 <= dt ? limit1 : dt;
            }
            bool ret = (now < limit);
            return ret;
        }

        /// <summary>
        /// Gets the date and time this session entry has been created (UTC).
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal DateTime GetCreatedUtc()
        {
            return createdUtc;
        }

        /// <summary>
        /// Gets this session ID.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal byte[] GetSessionId()
        {
            // A null session gives a null id, so the cache does not index that entry by id.
            return session?.SessionID;
        }

        /// <summary>
        /// Returns true if this session uses the extended timeout.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal bool IsExtendedLifetime()
        {
            return extendedLifetime;
        }

        /// <summary>
        /// Gets the actual TlsSession.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal TlsSession GetSession()
        {
            return session;
        }
        /// <summary>
        /// Gets the host name.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal string GetHostName()
        {
            return hostName;
        }
    }
}
