/*
 * Adds a SecureSocket slot to the base async result, so a socket can travel with the result object
 * from where the operation starts to where its outcome is read.
 */
using System;
using EnterpriseDT.Mentalis.Security.Ssl;

namespace TlsAsyncResults {
    internal class TypedAsyncResult : Async.SslAsyncResult {
        private SecureSocket heldSocket;

        internal TypedAsyncResult(AsyncCallback callback, Object state, Object callbackLock)
            : base(callback, state, callbackLock) {
        }

        /// Gets or sets the held secure socket
        public SecureSocket GetHeldState() { return heldSocket; }
        public void SetHeldState(SecureSocket socket) { heldSocket = socket; }
    }
}
