/*
 * Blocking byte queue between writer and reader threads, kept as a list of BufferChunk objects
 * with emptied chunks recycled through a free list. Write appends and Read takes from the front,
 * both under a lock on this and both updating length. freeSignal wakes readers when data, Close or
 * an error arrives. dataSignal is cleared once more than 10 MB is queued, making writers wait
 * until Read brings length back below that mark.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EnterpriseDT.Util.Debug;
using System.IO;
using Chunks;

namespace EnterpriseDT.Util
{
    public class FastTransferBuffer
    {
        private long length = 0;
        private bool open = true;
        private int timeout;
        private Exception error = null;
        /// <summary>
        /// Chunks holding queued bytes in read order; used[0] is consumed next.
        /// </summary>
        private List<BufferChunk> used = new List<BufferChunk>();
        private List<BufferChunk> free = new List<BufferChunk>();
        private Logger log = Logger.GetLogger("TransferBuffer");
        /// <summary>
        /// Wakes readers: it is set when bytes are queued, on Close and when an error is stored,
        /// and reset only when length reaches zero.
        /// </summary>
        private ManualResetEvent freeSignal = new ManualResetEvent(false);
        /// <summary>
        /// Starts set so the first Write does not wait.
        /// </summary>
        private ManualResetEvent dataSignal = new ManualResetEvent(true);

        public FastTransferBuffer(int timeout)
        {
            this.timeout = timeout;
        }

        public bool IsOpen
        {
            get
            {
                return open;
            }
        }
        
        public void Write(byte[] data)
        {
            Write(data, 0, data.Length);
        }
        
        public void Write(byte[] data, int offset, int count)
        {
            // Space is checked once, before the lock, so one large call can push length well past
            // 10 MB.
            WaitFor(dataSignal, "space");
            lock (this)
            {
                int at = offset;
                // The newest chunk is topped up first, then free chunks, each of which was reset
                // on release and so is fully available.
                if (used.Count > 0)
                {
                    BufferChunk u = used[used.Count - 1];
                    if (u.GetAvailable() > 0)
                    {
                        int toCopy = Math.Min(u.GetAvailable(), count);
                        u.CopyIn(data, offset, toCopy);
                        at += toCopy;
                        count -= toCopy;
                        length += toCopy;
                    }
                }

                while (count > 0 && free.Count > 0)
                {
                    BufferChunk f = free[0];
                    free.RemoveAt(0);
                    int toCopy = Math.Min(f.GetAvailable(), count);
                    f.CopyIn(data, at, toCopy);
                    at += toCopy;
                    count -= toCopy;
                    length += toCopy;
                    used.Add(f);
                }

                while (count > 0)
                {
                    // Min(count, 128 KB) never exceeds 128 KB, so this is always 128 KB: 300000
                    // remaining bytes become three chunks holding 131072, 131072 and 37856 bytes.
                    int buf = Math.Max(128 * 1024, Math.Min(count, 128 * 1024));
                    BufferChunk b = new BufferChunk(buf);
                    int toCopy = Math.Min(b.GetAvailable(), count);
                    b.CopyIn(data, at, toCopy);
                    at += toCopy;
                    count -= toCopy;
                    length += toCopy;
                    used.Add(b);
                }
                if (IsSet(freeSignal))
                    log.Log(Level.ALL, "Data added: " + length);
                freeSignal.Set();
                if (length > 10 * 1024 * 1024)
                {
                    log.Log(Level.ALL, "Buffer full: " + (length + 10 * 1024 * 1024));
                    dataSignal.Reset();
                }
            }
        }
        
        /// <summary>
        /// Puts bytes back at the front so the next Read returns them first; it neither waits for
        /// space nor clears dataSignal.
        /// </summary>
        public int Unread(byte[] data, int offset, int count)
        {
            lock (this)
            {
                int buf = Math.Max(count, 128 * 1024);
                BufferChunk b = new BufferChunk(buf);
                b.CopyIn(data, offset, count);
                length += count;
                used.Insert(0, b);

                if (IsSet(freeSignal))
                    log.Log(Level.ALL, "Data readded: " + length);

                freeSignal.Set();
                return count;
            }
        }
        
        public int Read(byte[] data, int offset, int count)
        {
            // Returns 0 once closed and drained, or after an error is stored.
            if (!KeepGoing())
                return 0;

            WaitFor(freeSignal, "data");

            // Checked again because the wake-up may come from Close or an error rather than from
            // data.
            if (!KeepGoing())
                return 0;

            lock (this)
            {
                // Only the front chunk is read, so a call may return fewer bytes than asked even
                // when more are queued.
                BufferChunk b = used[0];
                int read = Math.Min(count, b.GetUsedCount());
                
                Buffer.BlockCopy(b.GetArray(), b.GetOffset(),
                                      data, offset, read);
                
                // A drained chunk goes to the free list; otherwise offset moves past the bytes
                // read.
                if (read == b.GetUsedCount())
                {
                    used.RemoveAt(0);
                    b.Reset();
                    free.Add(b);
                }
                else
                {
                    b.SetOffset(b.GetOffset() + read);
                    b.SetUsedCount(b.GetUsedCount() - read);
                }
                
                length -= read;
                
                if (length == 0)
                {
                    log.Log(Level.ALL, "No more data");
                    freeSignal.Reset();
                }
                if (length < 10L * 1024 * 1024)
                {
                    if (IsSet(dataSignal))
                        log.Log(Level.ALL, "Space freed: " + (10L * 1024 * 1024 - length));
                    dataSignal.Set();
                }
                return read;
            }
        }

        public void Close()
        {
            lock (this)
            {
                if (open)
                {
                    log.Log(Level.ALL, "Buffer closed");

                    // A stored error is rethrown before open is cleared, so the buffer then still
                    // reports IsOpen.
                    if (error != null)
                        throw error;

                    open = false;
                    // Wakes a waiting reader so it can drain the rest and then get 0.
                    freeSignal.Set();
                }
            }
        }
        
        public int Timeout
        {
            get
            {
                lock (this)
                {
                    return timeout;
                }
            }
            set
            {
                lock (this)
                {
                    timeout = value;
                }
            }
        }

        public Exception Exception
        {
            get
            {
                lock (this)
                {
                    return error;
                }
            }
            // Setting an error wakes a blocked reader, whose next KeepGoing check then makes Read
            // return 0.
            set
            {
                lock (this)
                {
                    error = value;
                    freeSignal.Set();
                }
            }
        }

        public long Length
        {
            get
            {
                lock (this)
                {
                    return length;
                }
            }
        }
        
        private bool KeepGoing()
        {
            lock (this)
            {
                return ((open || length > 0) && error == null);
            }
        }
        
        /// <summary>
        /// Returns true when the event is not signaled, checked without blocking.
        /// </summary>
        private bool IsSet(ManualResetEvent a)
        {
            return !a.WaitOne(0, false);
        }
        
        /// <summary>
        /// Blocks until the event is signaled. With a positive timeout in milliseconds it throws
        /// IOException when that wait expires; otherwise it waits without limit.
        /// </summary>
        private void WaitFor(ManualResetEvent a, string b)
        {
            bool unset = IsSet(a);
            if (timeout > 0)
            {
                if (unset)
                    log.Log(Level.ALL, "Waiting for {0} (timeout={1})", b, timeout);

                if (!a.WaitOne(timeout, false))
                {
                    log.Error("TransferBuffer timeout while waiting for {0} ({1} ms)!", null, b, timeout);
                    throw new IOException("Timed out while waiting for " + b);
                }
            }
            else
            {
                log.Log(Level.ALL, "Waiting for {0} (no timeout)", b);
                a.WaitOne();
            }
            if (unset)
                log.Log(Level.ALL, "{0} made available", b);
        }
    }
}
