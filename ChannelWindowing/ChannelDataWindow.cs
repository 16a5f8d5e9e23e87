/*
 * Tracks how many bytes the remote side currently allows to be sent, shared between threads under
 * one lock. Senders call ConsumeWindowSpace or WaitForWindowSpace, which block on the monitor
 * until the count is big enough, the window is stopped, or a wait times out. SetRemoteWindowSize,
 * IncreaseWindowSpace and StopWindow change that state and pulse all waiters so each rechecks.
 * After StopWindow, any consume or wait that reaches a stop check throws SFTPException carrying
 * the stop reason.
 */
using System;
using System.Threading;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;

namespace ChannelWindowing
{	
	internal class ChannelDataWindow
	{
		/// <summary>
		/// Get the maximum time to wait for window space to be available
		/// </summary>
		/// <summary>
		/// Set the maximum time to wait for window space to be available
		/// </summary>
		/// <value>Time to wait in seconds</value>
		internal long Timeout
		{ 
			get
			{
				return waitTimeout;
			}
			set 
			{
				waitTimeout = value;
			}
		}

		private uint _windowSpace = 0;
		/// <summary>
		/// Passed to Monitor.Wait as milliseconds, so the default of 120000 is two minutes per
		/// wait.
		/// </summary>
		private long waitTimeout = 2*60*1000;	// 2 minute timeout
		private bool chandataWindowStop = false;
		private Exception chandataStopReason = null;
		private static Logger log = 
			Logger.GetLogger("ChannelDataWindow");

		private readonly object _syncLock = new object();
		
		internal uint GetRemoteWindowSize()
		{
			lock(_syncLock)
			{
				return _windowSpace;
			}
		}

		internal void SetRemoteWindowSize(uint value)
		{
			lock(_syncLock)
			{
				_windowSpace = value;
				// Wakes every blocked waiter so each rechecks the new size.
				Monitor.PulseAll(_syncLock);
				log.Debug("Remote window size set to " + _windowSpace);
			}
		}
		
		internal void ConsumeWindowSpace(int count)
		{
			log.Log(Level.ALL, 
				"ConsumeWindowSpace: windowSpace={0}, count={1}", 
				_windowSpace, count);

			// Fails fast before taking the lock; the flag is checked again after waiting because
			// StopWindow also wakes waiters.
			if(chandataWindowStop)
			{
				string emsg = "ChannelDataWindow is stopped";
				log.Log(Level.WARN, emsg);
				throw new SFTPException(emsg, chandataStopReason);
			}

			lock(_syncLock)
			{
				if(_windowSpace < count)
				{
					// Loops because a pulse may not add enough space. For example, with window 100
					// and count 300, a pulse to 250 means waiting again, and a later one to 400
					// lets it proceed, leaving 100. Each wait restarts the full timeout.
					while(_windowSpace < count && !chandataWindowStop)
						if(!Monitor.Wait(_syncLock, (int)waitTimeout))
						{
							string msg = string.Format(
								"ConsumeWindowSpace ({0}) timed out", count);
							log.Error(msg);
							throw new SFTPException(msg);
						}
					if(chandataWindowStop)
					{
						string emsg = "ChannelDataWindow is stopped";
						log.Log(Level.WARN, emsg);
						throw new SFTPException(emsg, chandataStopReason);
					}
				}
				// The loop above guarantees _windowSpace is at least count here, so the
				// subtraction cannot go below zero.
				_windowSpace -= (uint)count;
				log.Debug("Remote window size decreased to " + _windowSpace);
			}
		}

		internal void IncreaseWindowSpace(int count)
		{
			lock(_syncLock)
			{
				_windowSpace += (uint)count;
				Monitor.PulseAll(_syncLock);
				log.Debug("Increased window space by " + 
					count + " to " + _windowSpace);
			}		
		}

		internal void StopWindow(Exception ex)
		{
			lock(_syncLock)
			{
				chandataWindowStop = true;
				chandataStopReason = ex;
				Monitor.PulseAll(_syncLock);
				log.Debug("Stopped channel data window");
			}
		}

		/// <summary>
		/// Unlike ConsumeWindowSpace, this deducts nothing, and if space already suffices it
		/// returns without looking at the stop flag.
		/// </summary>
		internal void WaitForWindowSpace(int count)
		{
			lock(_syncLock)
			{
				while(_windowSpace < count)
				{
					if(chandataWindowStop)
					{
						string emsg = "ChannelDataWindow is stopped";
						log.Log(Level.WARN, emsg);
						throw new SFTPException(emsg, chandataStopReason);
					}

					if(!Monitor.Wait(_syncLock, (int)waitTimeout))
					{
						string msg = "WaitForWindowSpace timed out";
						log.Error(msg);
						throw new SFTPException(msg);
					}
				}
				log.Debug("Sufficient window space is available.");
			}
		}
	}
}
