/*
 * Runs one TLS connection over a socket with a BouncyCastle TlsProtocol used in non-blocking mode:
 * raw bytes from each receive are offered to the protocol, decrypted application data goes into a
 * ReceiveBuffer that BeginReceive and EndReceive drain, and any records the protocol produces are
 * queued for sending. Outgoing items wait in toSendList, go out one at a time as currentSendItem
 * with OnSent continuing partial sends, and items that carry a result then wait in sentList until
 * EndSend or a shutdown callback collects them. Most methods take lock(this), and the pending-read
 * list also has its own lock. Start must run after construction, because it creates the protocol
 * and starts the receive loop that each OnReceive re-arms. CloseConnection does the teardown once:
 * it fails unsent items, completes any shutdown result and closes the read buffer, while
 * BeginClose and BeginShutdownSSL queue a close_notify as protocol data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using EnterpriseDT.Mentalis.Security.Ssl;
using Async;
using CertificateWrappers;
using HandshakeRecords;
using OutgoingRecords;
using RecordModel;
using SslConfiguration;

namespace Tls.Sockets;

/// <summary>
/// Drives the TLS protocol for one SecureSocket, queueing outgoing data and buffering decrypted incoming data.
/// </summary>
internal class SocketController : IDisposable
    {
        /// <summary>
        /// Stored by SetConnectionCallbacks and handed back by ConnectionCallbacks; nothing else
        /// here uses it.
        /// </summary>
        private ConnectionCallbacks connectionCallbacks;
        /// <summary>
        /// Assigned in Start to either a client or a server protocol; input is offered and output
        /// read back explicitly rather than through a stream.
        /// </summary>
        private TlsProtocol protocol;
        /// <summary>
        /// Set only on the server end; Dispose disposes it and clears it.
        /// </summary>
        private TlsServers.ManagedTlsServer tlsServer;
        private static EnterpriseDT.Util.Debug.Logger log =
            EnterpriseDT.Util.Debug.Logger.GetLogger("SocketController");
        /// <summary>
        /// Used for raw sends and receives and for the per-thread log tag.
        /// </summary>
        private SecureSocket secureSocket;
        /// <summary>
        /// Used for EndReceive, EndSend, the Connected checks and the final Shutdown and Close.
        /// </summary>
        private Socket socket;
        /// <summary>
        /// Ordered queue: protocol records stay ahead of application data, and within each kind
        /// arrival order is kept (see EnqueueSendItem).
        /// </summary>
        private List<SendItem> toSendList;
        /// <summary>
        /// Items whose send has finished or failed but whose result has not yet been collected by
        /// EndSend or a shutdown callback.
        /// </summary>
        private List<SendItem> sentList;
        /// <summary>
        /// The item whose bytes are in flight; it stays assigned after completion until
        /// ResumeSending picks the next one.
        /// </summary>
        private SendItem currentSendItem;
        /// <summary>
        /// Caller-facing result of BeginClose or BeginShutdownSSL; a sent callback or
        /// CloseConnection completes it, and EndClose or EndShutdownSSL takes it and clears it.
        /// </summary>
        private SslAsyncResult shutdownResult;
        /// <summary>
        /// Set when OnReceive stops re-arming because too much decrypted data is buffered;
        /// BeginReceive clears it and restarts the loop.
        /// </summary>
        private bool receiveSuspended = false;
        /// <summary>
        /// Set once by CloseConnection; it stops the receive loop, makes BeginSend throw and makes
        /// OnSent ignore late completions.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Keeps at most one BeginRawSend outstanding; true from ResumeSending until OnSent has
        /// sent an item's last byte.
        /// </summary>
        private bool isSending;
        private bool isShuttingDown;  // true if this controller is shutting down, false if not
        private bool isShuttingDownSsl = false;  // true if the session is shutting down ssl, false if not
        private bool isShutdownSsl = false;  // true if the session has already shut down ssl, false if not
        /// <summary>
        /// 65536 * 8 = 524288 bytes of decrypted data buffered before the receive loop pauses.
        /// </summary>
        private int maxBufferedBytes = 65536 * 8;  // amount of buffered data above which receiving pauses
        /// <summary>
        /// Reused for every raw receive; this is possible because the next receive is only issued
        /// after OnReceive has offered the previous bytes to the protocol.
        /// </summary>
        private byte[] receiveBytes;  // buffer for receiving data
        private ReceiveBuffer readBuffer;
        /// <summary>
        /// FIFO of BeginReceive results waiting for data; each wake-up finishes only the oldest
        /// one.
        /// </summary>
        private ArrayList pendingReads;  // => contains the read results waiting for data to become available in the read buffer
        private ConnectionInfo connectionInfo;
        /// <summary>
        /// Milliseconds, taken from the socket's receive timeout; a value of zero or below makes
        /// WaitUntilCompleted wait with no limit.
        /// </summary>
        private int timeout;
        /// <summary>
        /// Null until SetContext runs, in which case NegotiatedVersion returns null.
        /// </summary>
        private TlsContext context;
        /// <summary>
        /// Only sets up state; no protocol exists and nothing is received until Start is called.
        /// </summary>
        public SocketController(SecureSocket secureSocket, Socket socket,
            ConnectionInfo info)
        {
            this.secureSocket = secureSocket;
            this.socket = socket;
            isDisposed = false;
            currentSendItem = null;
            pendingReads = new ArrayList();
            // Read once here; later changes go through the Timeout property, which also updates
            // the read buffer.
            timeout = (int) socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);
            readBuffer = new ReceiveBuffer(
                ReceiveBuffer.Direction.Read, timeout);
            // Small initial capacities, because usually only a handshake record or one application
            // write is queued at a time.
            toSendList = new List<SendItem>(2);
            sentList = new List<SendItem>(2);
            receiveBytes = new byte[8192];
            connectionInfo = info;
        }

        /// <summary>
        /// Chooses the client or server protocol from the connection end and then starts receiving.
        /// </summary>
        public void Start()
        {
            // Connect writes the ClientHello into the protocol's output at once, so the client
            // must read it out and queue it; the server side has nothing to send until the peer's
            // hello arrives.
            if (connectionInfo.GetConnectionEnd() == EnterpriseDT.Mentalis.Security.Ssl.ConnectionEnd.Client)
            {
                log.Debug("Starting TLS client");
                TlsSessionClient.SessionAwareTlsClient client =
                    new TlsSessionClient.SessionAwareTlsClient(this, new BcTlsCrypto(new SecureRandom()));
                TlsClientProtocol clientProtocol = new TlsClientProtocol();
                protocol = clientProtocol;
                clientProtocol.Connect(client);
                // All pending output is taken in one array and queued as ProtocolData, so it is
                // sent even though the handshake is still running.
                int available = protocol.GetAvailableOutputBytes();
                byte[] output = new byte[available];
                protocol.ReadOutput(output, 0, output.Length);
                EnqueueSendItem(output, 0, output.Length, null, DataType.ProtocolData);
            }
            else
            {
                log.Debug("Starting TLS server");
                TlsServerProtocol serverProtocol = new TlsServerProtocol();
                protocol = serverProtocol;
                tlsServer = new TlsServers.ManagedTlsServer(this, new BcTlsCrypto(new SecureRandom()));
                serverProtocol.Accept(tlsServer);
            }

            // Kick-off the receive loop
            try
            {
                // First receive of the loop; each OnReceive issues the next one, so only one raw
                // receive is outstanding at a time.
                secureSocket.BeginRawReceive(receiveBytes, 0, 8192, SocketFlags.None,
                    new AsyncCallback(OnReceive), null);
            }
            catch (Exception ex)
            {
                log.Debug("BeginReceive() failed in SocketController(): " + ex.Message);
                // If the loop cannot start, the connection is torn down, which also closes the
                // read buffer.
                CloseConnection(ex);
            }
        }

        /// <summary>
        /// Handles one completed raw receive: it feeds the protocol, moves decrypted data into the
        /// read buffer, queues protocol replies and decides whether to receive again.
        /// </summary>
        protected void OnReceive(IAsyncResult ar)
        {
            // The tag is per thread and is cleared in the finally block, so log lines from this
            // callback carry this socket's tag.
            EnterpriseDT.Util.Debug.Logger.SetTag(secureSocket.GetLogTag());
            lock (this)
            {
                try
                {
                    try
                    {
                        // A disconnected socket ends the loop. Before the handshake completes, the
                        // thrown IOException is caught below, reported to the handshake callback
                        // and still wakes one pending read.
                        if (!socket.Connected)
                        {
                            log.Debug("OnReceive closing (socket not connected)");
                            CloseConnection(null);
                            if (!secureSocket.IsHandshakeComplete())
                            {
                                throw new IOException("Socket closed before handshake is complete (1)");
                            }

                            // After a finished handshake, one waiting reader is woken so it sees
                            // the closed buffer instead of waiting.
                            SslAsyncResult pending = TakePendingRead();
                            if (pending != null)
                                pending.Finish();
                            return;
                        }

                        int size = socket.EndReceive(ar);
                        // Zero bytes means the peer closed its side of the TCP connection.
                        if (size == 0)
                        {
                            log.Debug("OnReceive closing (size == 0)");
                            try
                            {
                                // Tells the protocol that no more input will come; errors are
                                // ignored because the connection closes next anyway.
                                protocol.CloseInput();
                            }
                            catch (Exception)
                            {
                            }

                            CloseConnection(null);
                            if (!secureSocket.IsHandshakeComplete())
                            {
                                throw new IOException("Socket closed before handshake is complete (2)");
                            }

                            {
                                SslAsyncResult pending = TakePendingRead();
                                if (pending != null)
                                {
                                    pending.Finish();
                                }
                            }
                            return;
                        }

                        // After CCC's close_notify the protocol takes no more input: what the peer
                        // sends now (its close_notify) ends the secure session, and the TCP
                        // connection stays open for plaintext.
                        if (isShuttingDownSsl && protocol.IsClosed)
                        {
                            log.Debug("OnReceive - SSL shut down, keeping the connection");
                            readBuffer.Close();
                            SslAsyncResult pending = TakePendingRead();
                            if (pending != null)
                                pending.Finish();
                            return;
                        }

                        // The chunk may hold partial or several records; the protocol keeps any
                        // partial record for the next call.
                        protocol.OfferInput(receiveBytes, 0, size);
                        byte[] input = null;
                        // Only decrypted application data shows up here; handshake records produce
                        // output but no input bytes.
                        int inputCount = protocol.GetAvailableInputBytes();
                        if (inputCount > 0)
                        {
                            input = new byte[inputCount];
                            protocol.ReadInput(input, 0, input.Length);
                            readBuffer.Write(input); // => add decrypted bytes to the buffer
                            {
                                // Only the oldest waiting read is finished per chunk, because each
                                // read result is served from the shared buffer.
                                SslAsyncResult pending = TakePendingRead();
                                if (pending != null)
                                {
                                    pending.Finish();
                                }
                            }
                        }

                        byte[] output = null;
                        // Output here is handshake replies, alerts or the answer to the peer's
                        // close_notify.
                        int outputCount = protocol.GetAvailableOutputBytes();
                        if (outputCount > 0)
                        {
                            if (protocol.IsClosed)
                            {
                                log.Debug("Status=Close");
                                // A closed protocol means no more application data may be queued;
                                // OnSent closes the connection after this reply has gone out.
                                isShuttingDown = true;
                            }

                            output = new byte[outputCount];
                            protocol.ReadOutput(output, 0, output.Length);
                            EnqueueSendItem(output, 0, output.Length, null, DataType.ProtocolData);
                        }

                        // Once the protocol is closed the loop ends here, and CloseConnection
                        // fails anything still queued.
                        if (protocol.IsClosed)
                        {
                            log.Debug("OnReceive - closing");
                            CloseConnection(null);
                        }
                        else
                        {
                            // A completed handshake can release application data that
                            // ResumeSending held back while IsHandshaking was true.
                            ResumeSending(); // => check if we need to send any more bytes
                        }

                        // SetShuttingDownSSL(true) sets only isShuttingDownSsl, so the loop keeps
                        // receiving to catch the peer's close_notify; SetShuttingDownSSL(false)
                        // sets both SSL flags and the loop stops here.
                        log.Log(EnterpriseDT.Util.Debug.Level.ALL,
                            "OnReceive: m_IsDisposed={0},m_IsShuttingDown={1},m_IsShutdownSSL={2},m_IsShuttingDownSSL={3}",
                            new object[]
                            {
                                isDisposed, isShuttingDown, isShutdownSsl, isShuttingDownSsl
                            });
                        // If the SSL transmission isn't closed, jump into action and listen again
                        if (!isDisposed && !isShuttingDown && (!isShutdownSsl || !isShuttingDownSsl))
                        {
                            // Fix to ensure that the application doesn't receive too much data
                            // If we have enough data in the buffer, don't receive.
                            if (readBuffer.GetAvailable() < maxBufferedBytes)
                            {
                                // Same buffer and callback again; the loop continues only while
                                // fewer than maxBufferedBytes decrypted bytes wait unread.
                                secureSocket.BeginRawReceive(
                                    receiveBytes, 0, 8192, SocketFlags.None,
                                    new AsyncCallback(OnReceive),
                                    null);
                            }
                            else
                            {
                                log.Log(EnterpriseDT.Util.Debug.Level.ALL, "Setting m_IsReceiving=true");
                                // With no receive outstanding, nothing re-arms the loop until
                                // BeginReceive sees the buffer drained below the limit.
                                receiveSuspended = true;
                            }
                        }
                        else
                        {
                            {
                                // The loop is ending, so one waiting reader is released rather
                                // than left blocked.
                                SslAsyncResult pending = TakePendingRead();
                                if (pending != null)
                                {
                                    pending.Finish();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Socket errors get their own handler, which picks the log level from
                            // the error code.
                            if (ex is SocketException)
                            {
                                HandleReceiveSocketException((SocketException) ex);
                            }
                            else
                            {
                                HandleReceiveException(ex);
                            }

                            // Whatever the failure, one pending read is finished so the caller can
                            // observe the closed buffer.
                            SslAsyncResult pending = TakePendingRead();
                            if (pending != null)
                            {
                                pending.Finish();
                            }
                        }
                        catch (Exception inner)
                        {
                            // A failure while handling the first error is only logged, so the
                            // callback never throws back into the socket layer.
                            log.Error(inner);
                        }
                    }
                }
                finally
                {
                    EnterpriseDT.Util.Debug.Logger.ClearTag();
                }
            }
        }

        /// <summary>
        /// Two specific error codes are logged at debug level and any other code at error level;
        /// both paths close the connection and report the failure.
        /// </summary>
        private void HandleReceiveSocketException(SocketException ex)
        {
            if (ex.ErrorCode != 10053 && ex.ErrorCode != 10054)
            {
                log.Error("OnReceive - caught SocketException - closing", ex);
            }
            else
            {
                log.Debug("OnReceive - (" + ex.Message + ") - closing");
            }

            CloseConnection(ex);
            // The handshake callback is optional; when present it is told the handshake failed,
            // with the exception.
            if (connectionInfo.GetHandshakeState() != null)
            {
                connectionInfo.GetHandshakeState().Invoke(false, ex);
            }
        }

        /// <summary>
        /// The exception is logged only when debug logging is on, although it is logged at error
        /// level.
        /// </summary>
        private void HandleReceiveException(Exception ex)
        {
            if (log.IsEnabledFor(EnterpriseDT.Util.Debug.Level.DEBUG))
            {
                log.Error("OnReceive - caught exception - closing", ex);
            }

            // CloseConnection is guarded by isDisposed, so calling it here after an earlier close
            // does only the read-buffer close again.
            CloseConnection(ex);
            if (connectionInfo.GetHandshakeState() != null)
            {
                connectionInfo.GetHandshakeState().Invoke(false, ex);
            }
        }

        /// <summary>
        /// Completes one raw send and then continues the same item, finishes it, or moves on to the
        /// next.
        /// </summary>
        protected void OnSent(IAsyncResult ar)
        {
            EnterpriseDT.Util.Debug.Logger.SetTag(secureSocket.GetLogTag());
            lock (this)
            {
                try
                {
                    // A send that completes after the connection was closed is ignored.
                    // CloseConnection has already failed its result.
                    if (!isDisposed)
                    {
                        // A send may finish only part of the bytes. For example, Count 1000 with
                        // 600 sent gives Position 600, and the next send covers 400 bytes from
                        // Offset + 600.
                        int sent = socket.EndSend(ar);
                        currentSendItem.Position += sent;
                        if (currentSendItem.Position != currentSendItem.Count)
                        {
                            // Stays true so that ResumeSending cannot start another item while
                            // this one is still partly unsent.
                            isSending = true;
                            secureSocket.BeginRawSend(
                                currentSendItem.Buffer, currentSendItem.Offset + currentSendItem.Position,
                                currentSendItem.Count - currentSendItem.Position, SocketFlags.None,
                                new AsyncCallback(OnSent), null);
                        }
                        else
                        {
                            isSending = false;
                            // Internally queued protocol records have no result, so only items
                            // someone will collect go to sentList.
                            if (currentSendItem.AsyncResult != null)
                            {
                                LogSendItem("Adding SendItem {0} to sent list", currentSendItem);
                                sentList.Add(currentSendItem);
                                currentSendItem.AsyncResult.Complete(null);
                            }

                            // While shutting down, the connection closes once nothing but
                            // application data is left to send. Queued application data is then
                            // never sent, and CloseConnection fails it with an error.
                            if (isShuttingDown && (toSendList.Count == 0 ||
                                                   toSendList[0].Kind == DataType.ApplicationData))
                            {
                                log.Debug("OnSent - shutting down and tosend list size == 0 - closing");
                                CloseConnection(null);
                            }
                            else
                            {
                                // Starts the next queued item, if any and if it is allowed yet.
                                ResumeSending();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        log.Error("OnSent - caught exception - closing", ex);
                        // Closing completes the in-flight item's result with this exception and
                        // fails every queued item.
                        CloseConnection(ex);
                    }
                    catch (Exception inner)
                    {
                        log.Error(inner);
                    }
                }
            }

            // The tag is cleared after the lock is released, and not in a finally block.
            EnterpriseDT.Util.Debug.Logger.ClearTag();
        }

        /// <summary>Queues application data for sending over the secure connection.</summary>
        /// <param name="buffer">The bytes to send</param>
        /// <param name="offset">The position in the buffer where the data starts</param>
        /// <param name="size">The amount of bytes to send</param>
        /// <param name="callback">Called when the data has been sent</param>
        /// <param name="state">User state passed to the callback</param>
        public SslAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback callback,
            object state)
        {
            // Application data is queued as plaintext; ResumeSending encrypts it only when it
            // reaches the front of the queue after the handshake.
            lock (this)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(GetType().FullName);
                if (isShuttingDown)
                    throw new EnterpriseDT.Mentalis.Security.Ssl.SecureSocketException("Socket shutting down");
                return EnqueueSendItem(buffer, offset, size, new SslAsyncResult(callback, state, this),
                    DataType.ApplicationData);
            }
        }

        /// <summary>
        /// Inserts an item and tries to start sending. Application data goes at the end. Protocol
        /// data goes right after the last leading protocol item; for example, a queue of [P1, A1,
        /// A2] receives a new P2 at index 1, giving [P1, P2, A1, A2].
        /// </summary>
        protected SslAsyncResult EnqueueSendItem(byte[] buffer, int offset, int size,
            SslAsyncResult result, DataType type)
        {
            int position = toSendList.Count;
            // Protocol records go ahead of queued application data so that handshake and
            // close_notify bytes go out first. They stay behind earlier protocol records, keeping
            // their order.
            if (type == DataType.ProtocolData)
            {
                position = 0;
                while (position < toSendList.Count &&
                       toSendList[position].Kind == DataType.ProtocolData)
                    position++;
            }
            // The item stores the caller's result, which is null for records queued with no
            // completion callback.
            SendItem item = new SendItem(buffer, offset, size, type, result);
            LogSendResult("Adding SendItem {0} to to-send list", result);
            toSendList.Insert(position, item);            // => add the data to the to-send list
            // Sends at once if nothing is in flight and the front item is allowed to go.
            ResumeSending();
            // Returns the result that was passed in, so internally queued records give back null.
            return item.AsyncResult;
        }

        /// <summary>
        /// Matches by reference to the item's result object and returns the first index, or -1 if
        /// none matches.
        /// </summary>
        protected int IndexOfSendItem(IAsyncResult ar, List<SendItem> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].AsyncResult == ar)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Looks for the item in sentList first, then as the in-flight item, then in toSendList, so
        /// EndSend may be called before the send has finished.
        /// </summary>
        public SendState EndSend(IAsyncResult ar)
        {
            LogSendResult("Ending SendItem {0}", ar as SslAsyncResult);
            SendItem item;
            lock (this)
            {
                int index = IndexOfSendItem(ar, sentList);
                if (index < 0)
                {
                    if (currentSendItem != null && currentSendItem.AsyncResult == ar)
                    {
                        item = currentSendItem; // => the (async) sending is still in progress
                    }
                    else
                    {
                        index = IndexOfSendItem(ar, toSendList);
                        if (index < 0)
                            throw new EnterpriseDT.Mentalis.Security.Ssl.Shared.SslException(
                                EnterpriseDT.Mentalis.Security.Ssl.Shared.AlertDescription.InternalError,
                                "Couldn't find SendItem " + (ar is SslAsyncResult
                                    ? ((SslAsyncResult) ar).GetAsyncId().ToString()
                                    : "??"));
                        item = toSendList[index];
                    }
                }
                else
                {
                    item = sentList[index];
                }
            }

            // Waits outside the lock so OnSent or CloseConnection can take it and complete the
            // result; WaitUntilCompleted throws an IOException after the timeout.
            WaitUntilCompleted(item.AsyncResult, "EndSend");
            lock (this)
            {
                LogSendItem("Removing SendItem {0} from sent list", item);
                // An item that was still in flight or queued has been added to sentList by its
                // completion, so removing it here empties that entry.
                sentList.Remove(item);
            }

            return item;
        }

        /// <summary>
        /// Counts decrypted bytes that have been received but not yet read by EndReceive.
        /// </summary>
        public int BufferedCount()
        {
            lock (this)
            {
                return (int) readBuffer.GetAvailable();
            }
        }

        /// <summary>
        /// Restarts a paused receive loop if needed, then either finishes the new read result at
        /// once or queues it until data arrives.
        /// </summary>
        public SslAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback,
            object state)
        {
            lock (this)
            {
                SendState readState;
                SslAsyncResult result;
                // Resumes only when the reader has drained the buffer below the limit; otherwise
                // it only logs the current state.
                if (receiveSuspended && readBuffer.GetAvailable() < maxBufferedBytes)
                {
                    receiveSuspended = false;
                    try
                    {
                        secureSocket.BeginRawReceive(
                            receiveBytes, 0, 8192, SocketFlags.None,
                            new AsyncCallback(OnReceive), null);
                    }
                    catch (SocketException ex)
                    {
                        HandleReceiveSocketException(ex);
                    }
                    catch (Exception ex)
                    {
                        HandleReceiveException(ex);
                    }
                }
                else
                {
                    log.Log(EnterpriseDT.Util.Debug.Level.ALL, "m_IsReceiving={0},m_ReadBuffer.Length={1}",
                        new object[] { receiveSuspended, readBuffer.GetAvailable() });
                }

                // The caller's buffer, offset and size travel in the async state so EndReceive can
                // fill them later.
                readState = new ApplicationDataItem(buffer, offset, size, DataType.ApplicationData, state);
                result = new SslAsyncResult(callback, readState, this);
                // Data already buffered, or a closed connection, completes the read immediately;
                // otherwise OnReceive finishes it when data or closure arrives.
                if (readBuffer.GetAvailable() > 0 || isDisposed)
                {
                    result.Finish();
                }
                else
                {
                    AddPendingRead(result);
                }

                return result;
            }
        }

        /// <summary>
        /// Takes no lock and copies at most readState.Count bytes from the read buffer into the
        /// caller's buffer; it returns the count that ReceiveBuffer.Read reports.
        /// </summary>
        public int EndReceive(IAsyncResult ar)
        {
            SendState readState = (SendState) ar.AsyncState;
            return readBuffer.Read(readState.Buffer, readState.Offset, readState.Count);
        }

        private void AddPendingRead(SslAsyncResult result)
        {
            // The list has its own lock besides lock(this), so adding and taking stay consistent
            // under either lock.
            lock (pendingReads)
            {
                pendingReads.Add(result);
            }
        }

        /// <summary>
        /// Removes and returns the oldest waiting read result, or null when none is waiting.
        /// </summary>
        private SslAsyncResult TakePendingRead()
        {
            lock (pendingReads)
            {
                if (pendingReads.Count > 0)
                {
                    SslAsyncResult result = (SslAsyncResult) pendingReads[0];
                    pendingReads.RemoveAt(0);
                    return result;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns a new array of firstCount + secondCount bytes; for example, 3 bytes from first
        /// and 2 from second give 5 bytes with the second part starting at index 3.
        /// </summary>
        protected byte[] ConcatBytes(byte[] first, int firstOffset, int firstCount, byte[] second, int secondOffset, int secondCount)
        {
            byte[] result =
                new byte[firstCount + secondCount];
            System.Buffer.BlockCopy(first, firstOffset, result, 0, firstCount);
            System.Buffer.BlockCopy(second, secondOffset, result, firstCount, secondCount);
            return result;
        }

        /// <summary>
        /// Splits the front off the array: with 10 bytes and count 4 it returns 4 bytes and leaves
        /// a 6-byte array in buffer; a count of 20 returns all 10 bytes and leaves an empty array.
        /// </summary>
        protected byte[] TakeBytes(ref byte[] buffer, int count)
        {
            if (buffer.Length < count)
                count = buffer.Length;
            byte[] taken = new byte[count];
            System.Buffer.BlockCopy(buffer, 0, taken, 0, count);
            byte[] rest = new byte[buffer.Length - count];
            if (rest.Length != 0)
                System.Buffer.BlockCopy(buffer, count, rest, 0, rest.Length);
            buffer = rest;
            return taken;
        }

        /// <summary>
        /// Starts sending the front queued item unless a send is in flight, the queue is empty, or
        /// the front item is application data while the handshake is still running.
        /// </summary>
        protected void ResumeSending()
        {
            if (isSending) return;
            if (toSendList.Count == 0) return;
            if (protocol.IsHandshaking &&
                toSendList[0].Kind == DataType.ApplicationData) return;
            currentSendItem = toSendList[0];
            LogSendItem("Removing SendItem {0} from to-send list", toSendList[0]);
            // The item leaves the queue before its send starts, so CloseConnection reaches it
            // through currentSendItem rather than through toSendList.
            toSendList.RemoveAt(0);
            isSending = true;
            try
            {
                // Encryption happens here, at send time, so records come out in queue order; the
                // item's buffer, offset and count are replaced by the ciphertext, and OnSent then
                // counts ciphertext bytes.
                if (currentSendItem.Kind == DataType.ApplicationData)
                {
                    protocol.WriteApplicationData(currentSendItem.Buffer, currentSendItem.Offset,
                        currentSendItem.Count);
                    int available = protocol.GetAvailableOutputBytes();
                    byte[] output = new byte[available];
                    protocol.ReadOutput(output, 0, output.Length);
                    currentSendItem.Buffer = output;
                    currentSendItem.Offset = 0;
                    currentSendItem.Count = output.Length;
                }

                // A closed socket is turned into an exception so the catch below tears the
                // connection down.
                if (!socket.Connected)
                    throw new IOException("Socket already closed");
                secureSocket.BeginRawSend(currentSendItem.Buffer, currentSendItem.Offset,
                    currentSendItem.Count, SocketFlags.None,
                    new AsyncCallback(OnSent), null);
            }
            catch (Exception ex)
            {
                log.Error("ResumeSending - caught exception - closing", ex);
                // Any failure, including in encryption, closes the connection and fails this item
                // and all queued items.
                CloseConnection(ex);
            }
        }

        /// <summary>
        /// Closes the connection if it is still open, then disposes the read buffer and, on the
        /// server end, the TLS server.
        /// </summary>
        public void Dispose()
        {
            log.Debug("Dispose()");
            lock (this)
            {
                CloseConnection(null);
                readBuffer.Dispose();
                if (tlsServer != null)
                {
                    tlsServer.Dispose();
                    tlsServer = null;
                }
            }
        }

        /// <summary>
        /// Idempotent teardown: the socket work and the failing of results happen only on the first
        /// call, while the read buffer is closed on every call.
        /// </summary>
        protected void CloseConnection(Exception e)
        {
            lock (this)
            {
                log.Debug("CloseConnection(e=" + (e == null ? "null" : e.Message) + ")");
                if (!isDisposed)
                {
                    isDisposed = true;
                    try
                    {
                        if (socket.Connected)
                        {
                            // Shutdown errors are ignored because Close follows in any case.
                            socket.Shutdown(SocketShutdown.Both);
                            log.Debug("Shut down socket");
                        }
                    }
                    catch
                    {
                    }

                    socket.Close();
                    log.Debug("Closed socket");
                    if (currentSendItem != null)
                    {
                        if (currentSendItem.AsyncResult != null)
                        {
                            LogSendItem("Adding SendItem {0} to sent list", currentSendItem);
                            sentList.Add(currentSendItem);
                            // The in-flight item is completed with e, so a close without an
                            // exception reports that item as successful.
                            currentSendItem.AsyncResult.Complete(e);
                            log.Log(EnterpriseDT.Util.Debug.Level.ALL, "Notified active send result {0}",
                                new object[] { currentSendItem.AsyncResult.GetAsyncId() });
                        }
                    }

                    // Queued items were never sent, so they always get an error, even on a normal
                    // close.
                    Exception error = e;
                    if (error == null)
                        error = new EnterpriseDT.Mentalis.Security.Ssl.Shared.SslException(
                            EnterpriseDT.Mentalis.Security.Ssl.Shared.AlertDescription.UnexpectedMessage,
                            "The bytes could not be sent because the connection has been closed.");
                    for (int j = 0; j < toSendList.Count; j++)
                    {
                        currentSendItem = toSendList[j];
                        LogSendItem("Adding SendItem {0} to sent list", currentSendItem);
                        // Failed items go into sentList so EndSend can still find them and report
                        // the error.
                        sentList.Add(currentSendItem);
                        if (currentSendItem.AsyncResult != null)
                        {
                            currentSendItem.AsyncResult.Complete(error);
                            log.Log(EnterpriseDT.Util.Debug.Level.ALL, "Notified result {0} ({1} in send list)",
                                new object[] { currentSendItem.AsyncResult.GetAsyncId(), j });
                        }
                    }

                    toSendList.Clear();
                    if (shutdownResult != null)
                    {
                        // shutdownResult is not cleared here, so EndClose or EndShutdownSSL can
                        // still take it and return without waiting.
                        shutdownResult.Complete(e);
                        log.Log(EnterpriseDT.Util.Debug.Level.ALL, "Notified shutdown callback");
                    }

                    protocol.Close();
                }

                // Closing the buffer lets waiting reads and EndReceive see the end of data.
                readBuffer.Close();
            }
        }

        /// <summary>
        /// Callback for the internal result of BeginClose's close_notify: it half-closes the socket
        /// and completes the caller's shutdown result.
        /// </summary>
        private void OnShutdownSent(IAsyncResult ar)
        {
            log.Debug("OnShutdownSent()");
            lock (this)
            {
                EnterpriseDT.Util.Debug.Logger.SetTag(secureSocket.GetLogTag());
                try
                {
                    try
                    {
                        lock (this)
                        {
                            // If the item is not in sentList, it was already taken, so nothing is
                            // done.
                            int index = IndexOfSendItem(ar, sentList);
                            if (index < 0)
                            {
                                // Maybe the connection was closed in the mean time
                                return;
                            }

                            LogSendItem("Removing SendItem {0} from sent list", sentList[index]);
                            sentList.RemoveAt(index);
                            try
                            {
                                // Shutting down the send direction after close_notify signals end
                                // of stream to the peer while still allowing receives.
                                if (!isDisposed)
                                    socket.Shutdown(SocketShutdown.Send);
                            }
                            catch
                            {
                                // We're shutting down, a failure should not be the end of the world
                            }

                            if (shutdownResult != null)
                            {
                                SslAsyncResult result = shutdownResult;
                                shutdownResult = null;
                                // The field is cleared before completion, so a later EndClose
                                // finds it null and returns null without waiting.
                                result.Complete(null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }
                finally
                {
                    EnterpriseDT.Util.Debug.Logger.ClearTag();
                }
            }
        }

        /// <summary>
        /// Like OnShutdownSent, but the socket is not shut down, so the TCP connection stays usable
        /// for plaintext after the secure session ends.
        /// </summary>
        private void OnShutdownSslSent(IAsyncResult ar)
        {
            try
            {
                EnterpriseDT.Util.Debug.Logger.SetTag(secureSocket.GetLogTag());
                log.Debug("OnShutdownSSLSent - sent SSL shutdown");
                lock (this)
                {
                    // A missing item is tolerated; the shutdown result is completed either way.
                    int index = IndexOfSendItem(ar, sentList);
                    if (index >= 0)
                    {
                        LogSendItem("Removing SendItem {0} from sent list", sentList[index]);
                        sentList.RemoveAt(index);
                    }

                    if (shutdownResult != null)
                    {
                        SslAsyncResult result = shutdownResult;
                        shutdownResult = null;
                        result.Complete(null);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            finally
            {
                EnterpriseDT.Util.Debug.Logger.ClearTag();
            }
        }

        /// <summary>
        /// Queues a close_notify ahead of any application data and returns a result that completes
        /// once it has been sent or the connection closes.
        /// </summary>
        public SslAsyncResult BeginClose(AsyncCallback callback, object state)
        {
            lock (this)
            {
                log.Debug("BeginClose()");
                protocol.Close(); // => Puts a close_notify alert message into the queue
                SslAsyncResult result =
                    new SslAsyncResult(callback, state, this);
                byte[] output = null;
                int available = protocol.GetAvailableOutputBytes();
                // When the protocol produced no output, shutdownResult is left unset and the
                // returned result is not completed here.
                if (available > 0)
                {
                    output = new byte[available];
                    protocol.ReadOutput(output, 0, output.Length);
                    // Set before queuing so that CloseConnection, if it runs first, completes it.
                    shutdownResult = result;
                    if (isDisposed)
                    {
                        // Nothing can be sent after teardown, so the close counts as done at once.
                        result.Complete(null);
                    }
                    else
                    {
                        // The queued item carries a separate internal result whose callback is
                        // OnShutdownSent; the caller's result is completed from there.
                        EnqueueSendItem(output, 0, output.Length,
                            new SslAsyncResult(new AsyncCallback(OnShutdownSent), null,
                                this), DataType.ProtocolData);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Marks the connection as no longer secure, then takes the pending shutdown result and
        /// waits for it; it returns null if a callback has already completed and cleared it.
        /// </summary>
        public SslAsyncResult EndClose(IAsyncResult ar)
        {
            SslAsyncResult result;
            lock (this)
            {
                connectionInfo.Protocol = EnterpriseDT.Mentalis.Security.Ssl.SecureProtocol.None;
                if (shutdownResult == null)
                    return null;
                result = shutdownResult;
                shutdownResult = null;
            }

            WaitUntilCompleted(result, "EndClose");
            return result;
        }

        /// <summary>
        /// Same flow as BeginClose, but completion goes through OnShutdownSslSent, which leaves the
        /// socket open.
        /// </summary>
        public SslAsyncResult BeginShutdownSSL(AsyncCallback callback, object state)
        {
            log.Debug("BeginShutdownSSL");
            lock (this)
            {
                SslAsyncResult result =
                    new SslAsyncResult(callback, state, this);
                protocol.Close(); // => Puts a close_notify alert message into the queue
                byte[] output = null;
                int available = protocol.GetAvailableOutputBytes();
                if (available > 0)
                {
                    output = new byte[available];
                    protocol.ReadOutput(output, 0, output.Length);
                    shutdownResult = result;
                    if (isDisposed)
                    {
                        result.Complete(null);
                    }
                    else
                    {
                        log.Debug("Sending SSL shutdown");
                        EnqueueSendItem(output, 0, output.Length,
                            new SslAsyncResult(new AsyncCallback(OnShutdownSslSent), null,
                                this), DataType.ProtocolData);
                    }
                }
                else
                {
                    // Nothing left to send, so the shutdown is complete.
                    result.Complete(null);
                }

                return result;
            }
        }

        /// <summary>
        /// Returns null if no shutdown is pending or if OnShutdownSslSent has already completed and
        /// cleared the result.
        /// </summary>
        public SslAsyncResult EndShutdownSSL(IAsyncResult ar)
        {
            log.Debug("EndShutdownSSL");
            SslAsyncResult result;
            lock (this)
            {
                if (shutdownResult == null)
                    return null;
                result = shutdownResult;
                shutdownResult = null;
            }

            WaitUntilCompleted(result, "EndShutdownSSL");
            return result;
        }

        /// <summary>
        /// Waits in 200 ms slices. With timeout 1000, the sixth slice brings waited to 1200, which
        /// is over 1000, so it throws after about 1.2 s; a timeout of zero or below waits
        /// indefinitely.
        /// </summary>
        private void WaitUntilCompleted(SslAsyncResult result, string operation)
        {
            log.Log(EnterpriseDT.Util.Debug.Level.ALL, "WaitUntilCompleted({0}, {1})",
                new object[] { result.GetAsyncId(), operation });
            int waited = 0;
            while (!result.IsCompleted)
            {
                // A true return means the result completed during this slice.
                if (result.WaitForCompletion(200))
                    return;
                waited += 200;
                if (timeout > 0 && waited > timeout)
                {
                    string message = "Timed out in " + operation;
                    log.Warn(message);
                    throw new IOException(message);
                }
            }
        }

        public SecureSocket Transport()
        {
            return secureSocket;
        }

        public EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms Algorithms()
        {
            // Always reports NONE.
            return EnterpriseDT.Mentalis.Security.Ssl.SslAlgorithms.NONE;
        }

        /// <summary>
        /// Null when SetContext has not run or the security parameters are not yet available.
        /// </summary>
        public ProtocolVersion NegotiatedVersion() => context?.SecurityParameters?.NegotiatedVersion;

        public ConnectionCallbacks ConnectionCallbacks()
        {
            return connectionCallbacks;
        }

        public void SetConnectionCallbacks(ConnectionCallbacks callbacks)
        {
            connectionCallbacks = callbacks;
        }

        /// <summary>
        /// Keeps the TLS client's context, which holds the negotiated version (the protocol's own
        /// Context is protected).
        /// </summary>
        public void SetContext(TlsContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Called with false when the peer's close_notify arrives; only logged.
        /// </summary>
        public void SetConnected(bool value)
        {
            // Only logs the value; no state changes.
            log.Debug("SetConnected({0})", value);
        }

        internal ConnectionInfo ConnectionInfo()
        {
            return connectionInfo;
        }

        public int Timeout
        {
            get { return timeout; }
            set
            {
                // The read buffer gets the same timeout, so blocking reads and WaitUntilCompleted
                // use one limit.
                timeout = value;
                if (readBuffer != null)
                    readBuffer.Timeout = value;
                log.Log(EnterpriseDT.Util.Debug.Level.ALL, "SocketController timeout={0}",
                    new object[] { value });
            }
        }

        /// <summary>
        /// Prefers the configured server name; otherwise it uses the remote IP address as text; if
        /// the remote end point is not an IPEndPoint, it returns "unknown-host".
        /// </summary>
        public string GetSessionCacheKey()
        {
            if (!string.IsNullOrEmpty(ConnectionInfo().GetServerName()))
            {
                return ConnectionInfo().GetServerName();
            }
            else
            {
                IPEndPoint endPoint = Transport().RemoteEndPoint as IPEndPoint;
                if (endPoint != null)
                {
                    log.Debug("Using IP address for session cache (hostname preferred): {0}",
                        new object[] { endPoint.Address.ToString() });
                    return endPoint.Address.ToString();
                }
                else
                    return "unknown-host";
            }
        }

        public void SetShuttingDownSSL(bool waitForPeer)
        {
            lock (this)
            {
                log.Debug("SetShuttingDownSSL()");
                // With waitForPeer true, only this flag is set and OnReceive keeps receiving until
                // the peer's close_notify closes the protocol; with false, both flags are set and
                // the receive loop stops after its current chunk.
                isShuttingDownSsl = true;
                if (!waitForPeer)
                {
                    log.Debug("Setting m_IsShutdownSSL = true");
                    isShutdownSsl = true;
                }
            }
        }

        private void LogSendItem(string format, SendItem item)
        {
            // Returns early so the formatting work is skipped unless the most detailed log level
            // is on.
            if (!log.IsEnabledFor(EnterpriseDT.Util.Debug.Level.ALL))
                return;
            LogSendResult(format, item.AsyncResult);
        }

        private void LogSendResult(string format, SslAsyncResult result)
        {
            if (!log.IsEnabledFor(EnterpriseDT.Util.Debug.Level.ALL))
                return;
            // Items queued without a result are logged as "??".
            log.Log(EnterpriseDT.Util.Debug.Level.ALL, format, new object[] { result != null ? result.GetAsyncId().ToString() : "??" });
        }
    }
