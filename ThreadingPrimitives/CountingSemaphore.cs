namespace ThreadingPrimitives
{
  using System;
  using System.Threading;

  /// <summary>
  /// A counting semaphore.
  /// </summary>
  internal class CountingSemaphore
  {
    /// <summary>
    /// Creates a new counting semaphore with the given count.
    /// </summary>
    internal CountingSemaphore(int count)
    {
      available = count;
    }


    internal long GetAvailable()
    {
      return available;
    }


    internal void SetAvailable(long value)
    {
      // Raising the count pulses once per added permit, so several waiters can wake. Lowering it
      // just overwrites the count.
      if (value < 0)
        throw new ArgumentOutOfRangeException("count must be non-negative");

      if (value == available)
        return;

      lock (syncLock)
      {
        // For example, going from 1 to 4 pulses three times and leaves available at 4.
        if (available < value)
          for (; available < value; available++)
            Monitor.Pulse(syncLock);
        else
          available = value;
      }
    }


    internal int GetWaiterCount()
    {
      return waiters;
    }


    /// <summary>
    /// Decrements the semaphore, waiting until it is free to do so.
    /// </summary>
    /// <param name="timeout">Time to wait in milliseconds.</param>
    /// <exception cref="System.Threading.ThreadInterruptedException">If the
    /// thread was interrupted while waiting.</exception>
    internal bool TryAcquire(int timeout)
    {
      lock (syncLock)
      {
        bool rval = false;

        if (available > 0)
          rval = true;
        else
        {
          try
          {
            // The finally block keeps waiters accurate even if Wait throws
            // ThreadInterruptedException.
            waiters++;

            // A timeout of zero or less waits with no limit. When a timed wait expires, this
            // returns false and no permit is taken.
            if (timeout <= 0)
            {
              while (available <= 0)
                Monitor.Wait(syncLock);
              rval = true;
            }
            else
            {
              int deadline = unchecked(Environment.TickCount + timeout);
              int remaining = timeout;
              while (available <= 0 && remaining > 0)
              {
                Monitor.Wait(syncLock, remaining);
                remaining = unchecked(deadline - Environment.TickCount);
              }
              rval = available > 0;
            }
          }
          finally
          {
            waiters--;
          }
        }

        // A permit is taken only on success, and always inside the lock.
        if (rval)
          available--;
        return rval;
      }
    }


    /// <summary>
    /// Increments the semaphore.
    /// </summary>
    internal void Release()
    {
      lock (syncLock)
      {
        available++;
        // Each release pulses once, which wakes at most one waiting thread.
        Monitor.Pulse(syncLock);
      }
    }


    private object syncLock = new object();
    private long available = 0;
    private int waiters = 0;
  }
}
