using System;
using System.Threading;
using System.Net.Sockets;
using EnterpriseDT.Util.Debug;

namespace Async {
    // This class implements the IAsyncResult pattern. It can be used by asynchronous implementations
    // (Begin/End..) that do not use the standard socket, pipe or stream asynchronous IAsyncResult operations.
    internal class SslAsyncResult : IAsyncResult {
        /// <summary>
        /// Shared by all instances, so each result gets a distinct id for matching its log lines.
        /// </summary>
        private static object idLock = new object();
        private static long nextId = 0;

        private bool completed;
        private object asyncState;
        private object callbackLock;
        private ManualResetEvent waitHandle;
        private AsyncCallback callback;
        private Exception asyncException = null;
        private Logger log;
        private long asyncId;

        /// Constructor
        internal SslAsyncResult(AsyncCallback callback, Object state, Object callbackLock) {
            asyncState = state;
            completed = false;
            this.callbackLock = callbackLock;
            this.callback = callback;
            lock (idLock) {
                this.asyncId = nextId++;
            }

            // Logging is decided once here; raising the level later does not enable it for this
            // instance.
            if (Logger.CurrentLevel.GetLevel() >= Level.DEBUG.GetLevel()) {
                log = Logger.GetLogger("AsyncResult");
            }
        }

        /// Completes the operation with the exception currently set
        public void Finish() {
            Complete(GetAsyncException());
        }

        /// <summary>
        /// Records the outcome and signals waiters. Only the first call runs the callback; later
        /// calls still replace the stored exception and set the event again.
        /// </summary>
        public void Complete(Exception pe) {
            bool executeCallback = false;
            lock (this) {
                executeCallback = ((callback != null) && (!completed));

                if (log != null) {
                    log.Log(Level.ALL, "Notify setting completed: {0} {1}",
                        pe == null ? "null" : pe.Message, asyncId);
                }

                asyncException = pe;
                completed = true;
            }

            // Do not hold lock while invoking callback
            try {
                if (executeCallback == true) {
                    if (log != null) {
                        log.Log(Level.ALL, "Notify callback: {0}", asyncId);
                    }

                    // Precondition: when a callback lock is given, the caller must hold it on
                    // entry, since it is released around the callback and re-acquired afterwards.
                    if (callbackLock != null) { Monitor.Exit(callbackLock); }
                    // Callback exceptions are swallowed so that the wait handle below is still
                    // set.
                    try {
                        callback(this);
                    }
                    catch (Exception e) {
                        if (log != null) {
                            log.Error("Exception thrown by receive callback", e);
                        }
                    }
                }
            }
            finally {
                // Re-acquired before signalling so the caller holds the callback lock again on
                // return, as it did on entry.
                if (executeCallback == true && callbackLock != null) { Monitor.Enter(callbackLock); }

                lock (this) {
                    if (log != null) {
                        log.Log(Level.ALL, "Notify setting wait: {0}", asyncId);
                    }

                    // Callback completed
                    ((ManualResetEvent)AsyncWaitHandle).Set();
                }
            }
        }

        /// Waits for the results to become available within the timeout
        public bool WaitForCompletion(int iTimeOut) {
            lock (this) {
                // Return immediately if event completed
                if (completed) {
                    if (log != null) {
                        log.Log(Level.ALL, "WaitOne completed: {0}", asyncId);
                    }
                    return true;
                }

                // Wait for completion
                if (iTimeOut == 0) { iTimeOut = -1; }

                if (log != null) {
                    log.Log(Level.ALL, "WaitOne begin: {0} {1}", iTimeOut, asyncId);
                }

                // Releasing this lock while waiting lets Complete take it and set the event;
                // holding it would block Complete.
                Monitor.Exit(this);
                bool result = AsyncWaitHandle.WaitOne(iTimeOut, false);
                Monitor.Enter(this);

                if (log != null) {
                    log.Log(result ? Level.ALL : Level.DEBUG, "WaitOne end: {0} {1}", result, asyncId);
                }

                return result;
            }
        }

        /// A WaitHandle that is used to wait for an asynchronous operation to complete
        public WaitHandle AsyncWaitHandle {
            // Created on first use with the current completed state, so a handle fetched after
            // completion is already signalled.
            get {
                lock (this) {
                    if (waitHandle == null) {
                        waitHandle = new ManualResetEvent(completed);
                    }

                    return waitHandle;
                }
            }
        }

        public Exception GetAsyncException() {
            return asyncException;
        }

        /// Sets the exception that is returned to the caller
        public void SetAsyncException(Exception pe) {
            if (log != null) {
                log.Log(Level.ALL, "Setting AsyncException: {0}",
                    pe != null ? pe.Message : "null");
            }
            asyncException = pe;
        }

        /// Indicates whether the asynchronous operation has completed
        public Boolean IsCompleted {
            get { return completed; }
        }

        /// Indicates whether the asynchronous operation completed synchronously
        public Boolean CompletedSynchronously {
            get { return false; }
        }

        /// The user-defined state of the asynchronous operation
        public Object AsyncState {
            get { return asyncState; }
        }

        /// Used to diagnose AsyncResult errors
        public long GetAsyncId() {
            return asyncId;
        }
    } // End of class SslAsyncResult
} // End of namespace
