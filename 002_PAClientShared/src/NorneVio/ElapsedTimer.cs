/*
 * Measures time from construction and logs it at checkpoints. Every logging overload ends in
 * ElapsedMs(string), which reports the total milliseconds. After the first logged checkpoint it
 * also reports the time since the previous one. The threshold overloads log only when the total
 * exceeds a limit, and Restart zeroes both the stopwatch and the last-checkpoint mark.
 */
using System;

using System.Diagnostics;

namespace NorneVio
{
    public class ElapsedTimer
    {
		static private IPALog m_log = null;
		static private IPALog log {
			get {
				if (m_log == null) {
					m_log = Logging.GetClassLogger (LoggingShared.SHARED_LOG_FILE_NAME);
				}
				return m_log;
			}
		}

        /// <summary>
        /// The timer starts at 0 milliseconds when the ElapsedTimer is created.
        /// </summary>
        Stopwatch m_stopWatch = new Stopwatch();
        string m_Name = string.Empty;

        public ElapsedTimer(string timerName, params object[] args)
        {
            string combinedLogMsg = timerName;
            // The name goes through string.Format only when arguments are given, so a name
            // containing braces is fine without them.
            if (args.Length > 0)
            {
                combinedLogMsg = string.Format(combinedLogMsg, args);
            }

            m_stopWatch.Start();

            m_Name = combinedLogMsg;

            log.DebugFormat("Elapsed timer for {0} started", combinedLogMsg);
        }

        public void Restart()
        {
            m_stopWatch.Reset();
            m_stopWatch.Start();

            m_LastLogged = 0;
        }

        public Int64 ElapsedMsRaw
        {
            get { return m_stopWatch.ElapsedMilliseconds; }
        }

        /// <summary>
        /// At or below the threshold nothing is logged, 0 is returned and the last checkpoint is
        /// not moved.
        /// </summary>
        public Int64 ElapsedMs(int nLogIfGreaterThan, string msg, params object[] args)
        {
            if (m_stopWatch.ElapsedMilliseconds > nLogIfGreaterThan)
            {
                return ElapsedMs (msg, args);
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// This is the "classic" or "raw" elapsed method
        /// </summary>
        public Int64 ElapsedMs(string msg, int nLogIfGreaterThan)
        {
            if (m_stopWatch.ElapsedMilliseconds > nLogIfGreaterThan)
            {
                return ElapsedMs(msg);
            }
            else
            {
                return 0;
            }
        }

        public Int64 ElapsedMs(string msgFormat, params object[] args)
        {
            string msg = string.Format(msgFormat, args);
            return ElapsedMs(msg);
        }

        /// <summary>
        /// Logs the elapsed time with no message.
        /// </summary>
        public Int64 ElapsedMs()
        {
            return ElapsedMs(string.Empty);
        }

        Int64 m_LastLogged = 0;
        /// <summary>
        /// This is the "classic" or "raw" elapsed method
        /// </summary>
        public Int64 ElapsedMs(string msg)
        {
            Int64 msNow = m_stopWatch.ElapsedMilliseconds;

            string delta = string.Empty;
            // Zero means no checkpoint yet. The first log, and any log after a checkpoint taken at
            // 0 ms, has no delta part.
            if (m_LastLogged != 0)
            {
                var msTotalDelta = msNow - m_LastLogged;
                // Example: checkpoints at 120 and 200 ms log "120 ms msg done (name)" and then
                // "**80ms delta ^ total 200 ms msg done (name)". Deltas over 50 ms get the **
                // marker.
                delta = string.Format("{0}{1}ms delta ^ total ",
                    msTotalDelta > 50 ? "**" : "",
                    msTotalDelta.ToString());
            }

            log.InfoFormat("{0}{1} ms {2} done ({3})", delta, msNow,
                                                            msg, m_Name);
            
            m_LastLogged = msNow;
            
            return msNow;
        }
    }
}
