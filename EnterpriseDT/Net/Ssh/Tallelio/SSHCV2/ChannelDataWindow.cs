/*
 * Tracks how many bytes the remote end will still accept on an SSH channel, and blocks senders
 * until that much space is free. Senders call ConsumeWindowSpace before writing or
 * WaitForWindowSpace to wait without taking space. IncreaseWindowSpace or the WindowSpace setter
 * add space and wake waiters. StopWindow wakes every waiter so it fails with the stored error. All
 * state is guarded by one lock object.
 */
using System;
using System.Threading;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ssh.Tallelio.SSHCV2 {
	/// <summary>
	/// ChannelDataWindow manages the way of sending data
	/// which is compliant with Window Size in SSH Protocol.
	/// </summary>

	internal class ChannelDataWindow {
		/// <summary>
		/// This limit applies to each Monitor.Wait call, so a wait woken by pulses that bring too
		/// little space restarts the full period.
		/// </summary>
		private const int DEFAULT_TIMEOUT = 120000; // milliseconds

		internal long Timeout {
			get { return this.timeout; }
			set { this.timeout = value; }
		}

		/// <summary>
		/// Number of bytes that the other end can receive in future.
		/// </summary>
		internal uint WindowSpace {
			get {
				lock (lockObject) {
					return this.windowSpace;
				}
			}
			
			set {
				lock (lockObject) {
			        this.windowSpace = value;
			        // Pulse wakes a single waiter, whereas IncreaseWindowSpace and StopWindow wake
			        // all of them.
			        Monitor.Pulse(lockObject);
			        log.Debug("Remote window size set to " + windowSpace);
				}
			}
		}

		internal void ConsumeWindowSpace(int count) {
			log.Log(Level.ALL, "ConsumeWindowSpace: windowSpace={0}, count={1}", 
					windowSpace, count);
			
			if (stopped) {
				String msg = "ChannelDataWindow is stopped";
				log.Log(Level.WARN, msg);
				throw new SFTPException(msg, error);
			}

			lock (lockObject) {
				if (windowSpace < count) {
					// Wait until window space increases.
					while (windowSpace < count && !stopped) {
						// A false return means no pulse arrived within the timeout, which raises
						// an SFTPException without the stored stop error.
						if (!Monitor.Wait(lockObject, (int)timeout)) {
							String msg = String.Format("ConsumeWindowSpace ({0}) timed out", 
									count);
							log.Error(msg);
							throw new SFTPException(msg);
						}
					}
					// A stop fails the call only if space is still short; if enough space arrived,
					// consumption goes ahead.
					if (windowSpace < count && stopped) {
						String msg = "ChannelDataWindow is stopped";
						log.Log(Level.WARN, msg);
						throw new SFTPException(msg, error);
					}
				}

				// Decrease window space.
				this.windowSpace -= (uint)count;
				log.Debug("Remote window size decreased to " + windowSpace);
			}
		}

		internal void IncreaseWindowSpace(int count) {
			lock (lockObject) {
				this.windowSpace += (uint)count;
		        Monitor.PulseAll(lockObject);
		        log.Debug("Increased window space by " + count
		        	+ " to " + windowSpace);
			}
		}

		internal void StopWindow(Exception error) {
			lock (lockObject) {
				this.stopped = true;
				// Waiting callers pass this error along with the SFTPException they throw.
				this.error = error;
		        Monitor.PulseAll(lockObject);
		        log.Debug("Stopped channel data window");
			}
		}

		/// <summary>
		/// Waits like ConsumeWindowSpace but leaves windowSpace unchanged. A stop is checked before
		/// each wait, but only while space is short.
		/// </summary>
		internal void WaitForWindowSpace(int count) {
			lock (lockObject) {
				while (windowSpace < count) {
					if (stopped) {
			            String msg = "ChannelDataWindow is stopped";
			            log.Log(Level.WARN, msg);
			            throw new SFTPException(msg, error);
			        }
					
					if (!Monitor.Wait(lockObject, (int)timeout)) {
						String msg = "WaitForWindowSpace timed out";
						log.Error(msg);
						throw new SFTPException(msg);
			        }
				}
				
				log.Debug("Sufficient window space is available.");
			}
		}
		
		private uint windowSpace = 0;
		private long timeout = DEFAULT_TIMEOUT;
		private bool stopped = false;
		private Exception error = null;
		private readonly object lockObject = new object();
		private static Logger log = Logger.GetLogger("ChannelDataWindow");
	}
}
