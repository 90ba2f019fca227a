/*
 * Runs the client's time-based housekeeping from one recurring timer. Fifteen seconds after Start,
 * and then every five minutes, the routine checks pending invite jobs, then private messages from
 * outside circles, then temp-file cleanup. A round is skipped while the client is shutting down.
 * Stop only suspends the timer, so a later Start reuses the same timer object.
 * PerformShutdownTasks passes only to the temp-file manager.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using G = PAClientShared.G;

namespace PAClientShared
{
	public class ClientBackgroundTasks
	{

		static ClientBackgroundTasks()
		{
		}

		internal PendingInviteProcessor m_pendingInviteProcessor = new PendingInviteProcessor();
		internal OutOfCircleMessaging m_outOfCircleMessaging = new OutOfCircleMessaging();
		internal TempFileManager m_tempFileManager = new TempFileManager();
		
		static IPALog m_log = null;
		static IPALog log
		{
			get
			{
				if (m_log == null)
				{
					m_log = Logging.GetClassLogger("");
				}
				return m_log;
			}
		}
		

		System.Threading.Timer m_MainTimer;
		/// <summary>
		/// Delay before the first run: 15,000 ms. A repeat Start also uses it, so every restart
		/// waits 15 seconds before the first run.
		/// </summary>
		private const long MAIN_TIMER_STARTUP_INTERVAL = 15 * 1000;
		/// <summary>
		/// Period between runs: 5 × 60 × 1000 = 300,000 ms.
		/// </summary>
		private const long MAIN_TIMER_INTERVAL = 5 * 60 * 1000;

		public void Start()
		{
			try
			{
				log.InfoFormat("{0} called {1}", MethodInfo.GetCurrentMethod().DeclaringType.Name, new StackFrame().GetMethod().Name);

				if (m_MainTimer == null)
				{
					// Timer callbacks run on thread-pool threads. If one round takes longer than
					// five minutes, it can overlap the next round.
					m_MainTimer = new System.Threading.Timer(new TimerCallback(MainTimerRoutine), null, MAIN_TIMER_STARTUP_INTERVAL, MAIN_TIMER_INTERVAL);
				}
				else
				{
					m_MainTimer.Change(MAIN_TIMER_STARTUP_INTERVAL, MAIN_TIMER_INTERVAL);
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}
		}

		public void Stop()
		{
			try
			{
				log.InfoFormat("{0} {1} called", this.GetType().Name, new StackFrame().GetMethod().Name);

				if (m_MainTimer != null)
				{
					// -1 is Timeout.Infinite for both due time and period. This halts future runs
					// but keeps the timer for a later Start.
					m_MainTimer.Change(-1, -1);
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}
		}


		/// <summary>
		///     Main waker upper periodic routine to handle entire client's time based stuff.
		/// </summary>
		/// <param name="state"></param>
		private void MainTimerRoutine(object state)
		{
			log.DebugFormat("{0} fired {1}", this.GetType().Name, new StackFrame().GetMethod().Name);			

			// Leaves early while shutting down, so none of the three checks runs during shutdown.
			if (ClientShared.ShuttingDown)
			{ return; }

			m_pendingInviteProcessor.CheckPendingJobs();
			m_outOfCircleMessaging.CheckForPrivateMessages();			
			m_tempFileManager.CleanupTempFiles();		
		}		


		internal void PerformShutdownTasks()
		{
			m_tempFileManager.PerformShutdownTasks();
		}
	}
}
