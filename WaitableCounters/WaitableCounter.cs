namespace WaitableCounters
{
  using System;
  using System.Threading;

  /// <summary>
  /// A counter that can be waited on until it reaches zero.
  /// </summary>
  internal class WaitableCounter
  {
    /// <summary>
    /// Creates a new counter with a count of 0.
    /// </summary>
		internal WaitableCounter() : this(0) {}


    /// <summary>
    /// Creates a new counter with the count count.
    /// </summary>
    internal WaitableCounter(int count)
    {
      this.count = count;
    }


    public long GetValue()
    {
      return count;
    }


    private void SetValue(long value)
    {
      // A negative result throws and leaves the count unchanged. For example, decrementing at
      // count 0 calls SetValue(-1), which throws.
      if (value < 0)
        throw new ArgumentOutOfRangeException("count must be non-negative");

      if (value == count)
        return;

      lock (syncLock)
      {
        count = value;
        // Only reaching exactly zero signals. PulseAll wakes every waiting thread.
        if (count == 0)
          Monitor.PulseAll(syncLock);
      }
    }


    /// <summary>
    /// Waits until the count reaches zero.
    /// </summary>
    /// <param name="timeout">Time to wait in milliseconds.</param>
    /// <returns>True if the count is zero or was signalled within the timeout,
    /// otherwise false.</returns>
    /// <exception cref="System.Threading.ThreadInterruptedException">If the
    /// thread was interrupted while waiting.</exception>
    public bool WaitUntilZero(int timeout)
    {
      lock (syncLock)
      {
        // If the count is already zero, this returns at once without waiting.
        if (count == 0)
          return true;
        // Monitor.Wait returns false when the timeout elapses, and Timeout.Infinite (-1) waits
        // with no limit.
        return Monitor.Wait(syncLock, timeout);
      }
    }


    public static WaitableCounter operator --(WaitableCounter sem)
    {
      // The ++ and -- operators change this same instance and return it, so every reference to the
      // counter sees the new value.
      WaitableCounter sem2 = sem;
      lock (sem2.syncLock)
      {
        long value = sem2.GetValue();
        sem2.SetValue(value - 1);
      }
      return sem;
    }


    public static WaitableCounter operator ++(WaitableCounter sem)
    {
      WaitableCounter sem2 = sem;
      lock (sem2.syncLock)
      {
        long value = sem2.GetValue();
        sem2.SetValue(value + 1);
      }
      return sem;
    }


    /// <summary>
    /// For example, with count 3, subtracting 3 sets the count to 0 and signals every waiter.
    /// </summary>
    public static WaitableCounter operator +(WaitableCounter sem, int value)
    {
      lock (sem.syncLock)
        sem.SetValue(sem.GetValue() + value);
      return sem;
    }


    public static WaitableCounter operator -(WaitableCounter sem, int value)
    {
      lock (sem.syncLock)
        sem.SetValue(sem.GetValue() - value);
      return sem;
    }


    private object syncLock = new object();
    private long count = 0;
  }
}
