using System;
using System.Collections.Generic;
using System.Linq;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
    /// <summary>
    /// Defines a customized session cache.
    /// </summary>
    public class SSLSessionCache : ICloneable
    {
        /// <summary>
        /// This field is static, so every cache shares it. IsValid reads it each time, so changing
        /// it also changes the expiry of entries already stored. The default is 7200 s.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private static int clientSessionTimeout = 7200;// 2 hours;

        /// <summary>
        /// Gets the session timeout in seconds.
        /// </summary>
        /// <value>
        /// The current timeout value after which a session cache entry is to
        /// expire. The default time out value is 2 hours.
        /// </value>
        [System.Runtime.CompilerServices.SpecialName]
        internal static int GetClientTimeout() => clientSessionTimeout;

        /// <summary>
        /// Sets the session timeout in seconds.
        /// </summary>
        /// <param name="value">
        /// The new value of the timeout value after which a session cache
        /// entry is to expire.
        /// </param>
        [System.Runtime.CompilerServices.SpecialName]
        internal static void SetClientTimeout(int value) => clientSessionTimeout = value;

        /// <summary>
        /// Used only for entries created with an extended lifetime. The default is 86400 s.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private static int serverSessionTimeout = 86400;// 1 day;

        /// <summary>
        /// Gets the extended session timeout in seconds.
        /// </summary>
        /// <value>
        /// The current timeout value after which a session cache entry with an
        /// extended lifetime is to expire. The default time out value is 1 day.
        /// </value>
        [System.Runtime.CompilerServices.SpecialName]
        internal static int GetServerTimeout() => serverSessionTimeout;

        /// <summary>
        /// Sets the extended session timeout in seconds.
        /// </summary>
        /// <param name="value">
        /// The new value of the timeout value after which a session cache
        /// entry with an extended lifetime is to expire.
        /// </param>
        [System.Runtime.CompilerServices.SpecialName]
        internal static void SetServerTimeout(int value) => serverSessionTimeout = value;

        /// <summary>
        /// These are two indexes over the same entries. An entry is in the id index when it has a
        /// session id, and in the host index when its host name is not empty. Ids are compared by
        /// content, so a new array with the same bytes finds the entry.
        /// </summary>
        private Dictionary<byte[], SessionStore.CachedSession> sessionsById = new Dictionary<byte[], SessionStore.CachedSession>(new ByteArrayComparer());  // Session Id is unique
        private Dictionary<string, SessionStore.CachedSession> sessionsByHostName = new Dictionary<string, SessionStore.CachedSession>(); // host name -> Session
        private Object syncRoot = new Object();

        /// <summary>
        /// Adds the given session to the cache.
        /// </summary>
        /// <param name="session"> session to store in the cache.</param>
        internal void AddSession(SessionStore.CachedSession session)
        {
            // A null session is ignored. A new entry with an existing host or id replaces the old
            // one only in that index, so the old entry can still sit in the other index.
            if (session == null)
                return;
            lock (syncRoot)
            {
                if (!String.IsNullOrEmpty(session.GetHostName()))
                    sessionsByHostName[session.GetHostName()] = session;
                if (session.GetSessionId() != null)
                    sessionsById[session.GetSessionId()] = session;
            }
        }

        /// <summary>
        /// Updates the local cache of this instance with the corresponding entries in the cache <paramref name="sourceCache"/>
        /// </summary>
        /// <param name="sourceCache"> source cache to get session data </param>
        internal void MergeFrom(SSLSessionCache sourceCache)
        {

            // Expired local entries are dropped first. Then every entry in the source's host index
            // is taken, and source entries with no host name are skipped. Copied entries are not
            // checked for validity here, so they expire on a later lookup or purge.
            lock (syncRoot)
            {
                PurgeExpired();

                foreach (var item in sourceCache.sessionsByHostName)
                {
                    SessionStore.CachedSession session = item.Value;
                    if (session == null)
                        continue;

                    if (!String.IsNullOrEmpty(session.GetHostName()))
                        sessionsByHostName[session.GetHostName()] = session;
                    if (session.GetSessionId() != null)
                        sessionsById[session.GetSessionId()] = session;
                }
            }
        }

        /// <summary>
        /// Removes expired sessions in the cache
        /// </summary>
        internal void PurgeExpired()
        {
            lock (syncRoot)
            {
                if (sessionsById.Count > 0)
                {
                    // The values are copied to an array first, because removing from a Dictionary
                    // while enumerating it throws.
                    var entries = new SessionStore.CachedSession[sessionsById.Count];
                    sessionsById.Values.CopyTo(entries, 0);
                    foreach (var entry in entries)
                    {
                        if (entry == null || entry.IsValid())
                            continue;

                        if (entry.GetSessionId() != null)
                            sessionsById.Remove(entry.GetSessionId());
                        if (!String.IsNullOrWhiteSpace(entry.GetHostName()))
                            sessionsByHostName.Remove(entry.GetHostName());
                    }
                }

                // This second pass finds expired entries that exist only in the host index, such
                // as those with no session id or whose id slot was taken over.
                if (sessionsByHostName.Count > 0)
                {
                    var hostEntries = new SessionStore.CachedSession[sessionsByHostName.Count];
                    sessionsByHostName.Values.CopyTo(hostEntries, 0);
                    foreach (var entry in hostEntries)
                    {
                        if (entry == null || entry.IsValid())
                            continue;

                        if (!String.IsNullOrWhiteSpace(entry.GetHostName()))
                            sessionsByHostName.Remove(entry.GetHostName());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the session associated with the sessionId.
        /// </summary>
        /// <param name="sessionID">
        /// The ID used to identify the session in the cache.
        /// </param>
        /// <returns>
        /// The session that matches the passed session ID or a null value if 
        /// there is no valid match. An expired session found is removed from the cache.
        /// </returns>
        internal SessionStore.CachedSession GetBySessionId(byte[] sessionID)
        {
            if (sessionID == null)
                return null;

            lock (syncRoot)
            {
                SessionStore.CachedSession entry;
                // An expired or null entry is removed from both indexes, so the next lookup does
                // not check it again.
                if (sessionsById.TryGetValue(sessionID, out entry))
                {
                    if (entry != null && entry.IsValid())
                        return entry;
                    else
                    {
                        sessionsById.Remove(sessionID);
                        if (entry != null && !String.IsNullOrWhiteSpace(entry.GetHostName()))
                            sessionsByHostName.Remove(entry.GetHostName());
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the session associated with the host name.
        /// </summary>
        /// <param name="hostName"> the host name used to identify the session in the cache.</param>
        /// <returns>
        /// The session that matches the passed host name or a null value if 
        /// there is no valid match. An expired session found is removed from the cache.
        /// </returns>
        internal SessionStore.CachedSession GetByHostName(string hostName)
        {
            // A null, empty or whitespace host name returns null without taking the lock.
            if (String.IsNullOrWhiteSpace(hostName))
                return null;

            lock (syncRoot)
            {
                SessionStore.CachedSession entry;
                if (sessionsByHostName.TryGetValue(hostName, out entry))
                {
                    if (entry != null && entry.IsValid())
                        return entry;
                    else
                    {
                        sessionsByHostName.Remove(hostName);
                        if (entry != null && entry.GetSessionId() != null)
                            sessionsById.Remove(entry.GetSessionId());
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Clear the current cache
        /// </summary>
        internal void Clear()
        {
            lock (syncRoot)
            {
                sessionsById.Clear();
                sessionsByHostName.Clear();
            }
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>
        /// A new object that is a copy of this instance.
        /// </returns>
        public object Clone()
        {
            // MemberwiseClone copies field references, so the clone shares this instance's
            // dictionaries and lock object.
            lock (syncRoot)
            {
                return this.MemberwiseClone();
            }
        }
    }
}
