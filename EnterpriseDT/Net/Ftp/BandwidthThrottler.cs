using System;
using System.Threading;

using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Holds a transfer to at most <see cref="Threshold"/> bytes a second by sleeping
	/// when it runs ahead.
	/// </summary>
	public class BandwidthThrottler
	{
		private Logger log = Logger.GetLogger("BandwidthThrottler");

		private int threshold;
		private DateTime start = DateTime.Now;

		/// <param name="threshold">maximum bytes a second</param>
		public BandwidthThrottler(int threshold)
		{
			this.threshold = threshold;
		}

		/// <summary>
		/// Maximum bytes a second.
		/// </summary>
		public int Threshold
		{
			get { return threshold; }
			set { threshold = value; }
		}

		/// <summary>
		/// Starts timing a new transfer.
		/// </summary>
		public void Reset()
		{
			start = DateTime.Now;
		}

		/// <summary>
		/// Sleeps until the rate of the transfer since <see cref="Reset"/> is within the threshold.
		/// </summary>
		/// <param name="bytesSoFar">bytes transferred since Reset</param>
		public void ThrottleTransfer(long bytesSoFar)
		{
			if (threshold <= 0)
				return;
			double elapsedMillis = (DateTime.Now - start).TotalMilliseconds;
			double neededMillis = bytesSoFar * 1000.0 / threshold;
			if (neededMillis > elapsedMillis)
			{
				int sleep = (int)(neededMillis - elapsedMillis);
				if (log.DebugEnabled)
					log.Debug("Sleeping " + sleep + " ms to hold the rate to " + threshold + " bytes/sec");
				Thread.Sleep(sleep);
			}
		}
	}
}
