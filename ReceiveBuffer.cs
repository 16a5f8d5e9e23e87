using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EnterpriseDT.Util.Debug;

/// <summary>
/// Buffer used to transfer bytes between two streams.
/// </summary>
internal class ReceiveBuffer : IDisposable
{
    /// <summary>
    /// Direction only matters in Write: a stored error is rethrown there only for Write buffers.
    /// </summary>
    public enum Direction { Read, Write }

    private Direction direction;
    /// <summary>
    /// FIFO of private copies. Under the lock, available always equals the sum of the chunk
    /// lengths.
    /// </summary>
    private List<byte[]> chunks = new List<byte[]>();
    private int available = 0;
    private Logger log = Logger.GetLogger("TransferBuffer");
    /// <summary>
    /// Set by Write and Close. Reset only when a Read drains the last byte, so a set event does not
    /// by itself promise data.
    /// </summary>
    private ManualResetEvent dataAvailable = new ManualResetEvent(false);
    private bool isOpen = true;
    private Exception error = null;

    /// <summary>
    ///  Create a buffer on which to perform transfers in the specified
    ///  direction with the specified read timeout.
    /// </summary>
    /// <param name="direction">The transfer direction.</param>
    /// <param name="timeout">The timeout.</param>
    public ReceiveBuffer(Direction direction, int timeout) : base()
    {
        this.direction = direction;
        // Zero or negative means reads wait with no limit.
        this.timeout = timeout;
    }

    public void Write(byte[] data)
    {
        Write(data, 0, data.Length);
    }

    public int ReadByte()
    {
        byte[] buffer = new byte[1];
        // A zero-byte read happens only when the buffer is closed and empty, and it is mapped to
        // -1 as in Stream.ReadByte.
        return (Read(buffer) == 0) ? -1 : buffer[0];
    }

    public int Read(byte[] buffer)
    {
        return Read(buffer, 0, buffer.Length);
    }

    public void Write(byte[] data, int offset, int count)
    {
        // A zero or negative count adds nothing, does not wake readers and does not check the
        // stored error.
        if (count > 0)
        {
            lock (this)
            {
                if (direction == Direction.Write && error != null)
                {
                    throw error;
                }
                // Copies the slice so that later changes to the caller's array cannot alter queued
                // data.
                byte[] buf = new byte[count];
                Buffer.BlockCopy(data, offset, buf, 0, count);
                chunks.Add(buf);
                available += buf.Length;
                dataAvailable.Set();
            }
        }
    }

    /// <summary>
    /// Reads up to the specified number of bytes from this buffer at
    /// the specified offset and puts them into the specified byte
    /// array at the specified offset.
    /// </summary>
    /// <remarks>
    /// This method blocks if there are no available bytes in this
    /// buffer until one of:
    /// 1. The buffer is closed using close(), in which case the method
    /// will return 0.
    /// 2. The specified timeout expired (if the timeout was greater than
    /// zero). In this case, an IOException is thrown.
    /// 3. At least one byte of data is available to be read.
    /// </remarks>
    /// <param name="buffer">The buffer to place the bytes into.</param>
    /// <param name="offset">The offset in the buffer to start the write
    /// operation.</param>
    /// <param name="length">The maximum number of bytes to read.</param>
    /// <returns>The number of bytes actually read.</returns>
    public int Read(byte[] buffer, int offset, int length)
    {
        int numBytesToRead;
        lock (this)
        {
            numBytesToRead = available;
        }
        // The wait runs outside the lock so Write and Close can take it. The loop re-checks after
        // waking because Close also sets the event.
        while (numBytesToRead == 0)
        {
            lock (this)
            {
                // EOF is returned only when the buffer is both empty and closed, so bytes written
                // before Close are still delivered.
                if (!isOpen)
                {
                    return 0;
                }
            }
            if (timeout > 0)
            {
                log.Log(Level.ALL, "Wait begin: TransferBuffer.Read (timeout={0})", timeout);
                // On timeout this throws IOException rather than returning 0, so callers can tell
                // a timeout from EOF.
                if (!dataAvailable.WaitOne(timeout, false))
                {
                    log.Error("TransferBuffer timeout (" + timeout + " ms)!");
                    throw new IOException("Timed out while reading data");
                }
            }
            else
            {
                log.Log(Level.ALL, "Wait begin: TransferBuffer.Read (no timeout)");
                dataAvailable.WaitOne();
            }
            log.Log(Level.ALL, "Wait end: TransferBuffer.Read");
            lock (this)
            {
                numBytesToRead = available;
            }
        }
        lock (this)
        {
            // Takes what is there, up to length, and never waits for more. With 10 bytes available
            // and length 4, it returns 4 and leaves 6.
            numBytesToRead = Math.Min(length, available);
            int bytesRead = 0;
            while (bytesRead < numBytesToRead)
            {
                // Chunks cannot run out here, because numBytesToRead is at most available and
                // available matches the chunk total.
                byte[] buf = chunks[0];
                chunks.RemoveAt(0);
                int bytesToCopy = numBytesToRead - bytesRead;
                if (buf.Length <= bytesToCopy)
                {
                    Buffer.BlockCopy(buf, 0, buffer, offset, buf.Length);
                    offset += buf.Length;
                    bytesRead += buf.Length;
                }
                else
                {
                    // Splits a chunk that is larger than needed. With a 5-byte chunk and 3 wanted,
                    // it copies 3 and puts the other 2 back at the front, keeping the order.
                    Buffer.BlockCopy(buf, 0, buffer, offset, bytesToCopy);
                    offset += bytesToCopy;
                    bytesRead += bytesToCopy;
                    // Put remainder back in at front
                    byte[] newBuf = new byte[buf.Length - bytesToCopy];
                    Buffer.BlockCopy(buf, bytesToCopy, newBuf, 0, newBuf.Length);
                    chunks.Insert(0, newBuf);
                }
            }
            available -= numBytesToRead;
            if (available == 0)
            {
                // Reset only when empty, so the next Read blocks. While bytes remain the event
                // stays set and later reads go straight through.
                dataAvailable.Reset();
            }
        }
        return numBytesToRead;
    }

    /// <summary>
    /// Closes this buffer. Any current or future reads will return EOF.
    /// </summary>
    public void Close()
    {
        // If an error is stored, Close throws it in either direction and the buffer stays open.
        lock (this)
        {
            if (isOpen)
            {
                log.Debug("Close() called when open");
                if (error != null)
                {
                    throw error;
                }
                isOpen = false;
                // Wakes blocked readers so they see the buffer closed and return 0 once it is
                // empty.
                dataAvailable.Set();
            }
        }
    }

    /// <summary>
    /// Disposes of this buffer.
    /// </summary>
    public void Dispose() => chunks.Clear();

    /// <summary>
    /// Returns how many bytes are in this buffer. Useful to determine if
    /// we should read its contents.
    /// </summary>
    /// <returns>The number of bytes.</returns>
    public long GetAvailable()
    {
        lock (this)
        {
            return available;
        }
    }

    /// <summary>
    /// Read never looks at the stored error. Only Write (in the Write direction) and Close throw
    /// it.
    /// </summary>
    public Exception GetError() { lock (this) { return error; } }

    /// <summary>
    /// Only records the error. It does not wake a blocked reader.
    /// </summary>
    public void SetError(Exception exception) { lock (this) { error = exception; } }

    private int timeout;
    public int Timeout {
        get {
            return timeout;
        }
        // Used from the next wait on. A reader already waiting keeps the value it started with.
        set {
            timeout = value;
            log.Log(Level.ALL, "TransferBuffer timeout={0}", value);
        }
    }
}
