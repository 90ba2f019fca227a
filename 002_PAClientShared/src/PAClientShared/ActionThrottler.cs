/*
 * Merges bursts of RequestAction calls into single ActionRequested events by moving one timer's
 * due time under a lock.
 */
using System;
using System.Threading;

namespace PAClientShared
{
    /// <summary>
    /// Collapses a burst of requests into one ActionRequested event. The event is raised once no
    /// request has come for delaySecs, but never later than maxAllowableDelaySecs after the first
    /// request of the burst. It is raised on a timer thread.
    /// </summary>
    public class ActionThrottler
    {
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(); } return m_log; } }

        public event EventHandler ActionRequested;

        private readonly string m_name;
        private readonly TimeSpan m_delay;
        private readonly TimeSpan m_maxAllowableDelay;
        private readonly object m_lock = new object();
        private readonly Timer m_timer;
        /// <summary>
        /// Time of the first request not yet served; null between bursts.
        /// </summary>
        private DateTime? m_firstPendingRequestUtc;

        public ActionThrottler(string name, int delaySecs, int maxAllowableDelaySecs)
        {
            m_name = name;
            m_delay = TimeSpan.FromSeconds(delaySecs);
            m_maxAllowableDelay = TimeSpan.FromSeconds(maxAllowableDelaySecs);
            // Created stopped; the first RequestAction arms it.
            m_timer = new Timer(TimerFired, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void RequestAction()
        {
            lock (m_lock)
            {
                DateTime now = DateTime.UtcNow;
                if (m_firstPendingRequestUtc == null)
                    m_firstPendingRequestUtc = now;

                // Example with delaySecs 5 and maxAllowableDelaySecs 30: a request at 0 is due at
                // 5. Requests every 2 seconds keep pushing the due time, until one at 28 would be
                // due at 33 and is clamped to 30.
                DateTime dueUtc = now + m_delay;
                DateTime latestUtc = m_firstPendingRequestUtc.Value + m_maxAllowableDelay;
                if (dueUtc > latestUtc)
                    dueUtc = latestUtc;

                TimeSpan wait = dueUtc - now;
                // The period is infinite, so the timer fires once each time it is armed.
                m_timer.Change(wait < TimeSpan.Zero ? TimeSpan.Zero : wait, Timeout.InfiniteTimeSpan);
            }
        }

        private void TimerFired(object state)
        {
            lock (m_lock)
            {
                // Cleared before the event is raised, so a request made while a handler runs
                // starts a new burst.
                m_firstPendingRequestUtc = null;
            }

            try
            {
                ActionRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // The exception is logged with this throttler's name instead of being thrown on
                // the timer thread.
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => m_name));
            }
        }
    }
}
