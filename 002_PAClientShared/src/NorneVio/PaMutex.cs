using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using MessagesPCL;
using System.Linq.Expressions;
using System.Reflection;

namespace NorneVio
{
    /// <summary>
    /// Intended for synchronizing sql I/O access. Reentrant per thread: a nested lock by the owning thread succeeds
    /// and only the outermost lock releases it.
    /// Use a separate mutex to access an object which needs serialization but is distinct from another object, or expose
    /// an internal method to access multiple objects.
    /// </summary>
    public class PaMutex : IDisposable
    {
        static IPALog m_log = null;
        static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = NorneVio.Logging.GetClassLogger();
                }

                return m_log;
            }
        }

        /// <summary>
        /// Guards every read and write of Locks. The mutex itself is only the presence of a name in
        /// Locks, not an OS primitive.
        /// </summary>
        static object lockForLocks = new Object();
        /// <summary>
        /// Name to owner map shared by all instances. Names are case-insensitive, so "Db" and "db"
        /// are the same mutex.
        /// </summary>
        static Dictionary<string, PaMutexLockInfo> Locks = new Dictionary<string, PaMutexLockInfo>(StringComparer.CurrentCultureIgnoreCase);

        bool disposed = false;
        private bool m_OwnsMutex = false;
        bool m_reentrantMutex = false;
        public TimeSpan TimeToWait;

        /// <summary>
        /// False when the wait timed out. The constructor does not throw, so callers must check
        /// this before touching the guarded resource.
        /// </summary>
        public bool OwnsMutex { get { return m_OwnsMutex; } }

        /// <summary>
        /// Useful for single-threaded nested mutexes e.g. logging within a nested functon
        /// </summary>
        /// <returns></returns>
        public bool ThreadAlreadyOwnedMutex() { return m_reentrantMutex && m_OwnsMutex; }

        /// <summary>
        /// For imperative purposes only. Removes a locked mutex externally regardless.
        /// </summary>
        /// <param name="mutexName"></param>
        public static void ResetMutex(string mutexName)
        {
            // Drops the entry whatever thread owns it. The next constructor with this name can
            // then take it at once.
            try
            {
                bool resetDone = false;
                lock (lockForLocks)
                {
                    resetDone = Locks.Remove(mutexName);
                }

                if (resetDone)
                {
                    log.WarnFormat("{0} reset the mutex for {1}",
                        new StackFrame().GetMethod().Name,
                        mutexName);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => mutexName));
            }
        }

        public static TimeSpan VeryShortMutexWait = new TimeSpan(0, 0, 0, 0, 500);
        public static TimeSpan FiveSecondMutexWait = new TimeSpan(0, 0, 0, 5, 0);

        /// <summary>
        /// Waits up to timeToWait if the mutex is already locked by another thread. For locking shared access
        /// to objects, such as SQLite. You should use this in a using() block otherwise
        /// you will not ensure optimal release.
        /// </summary>
        /// <param name="mutexName"></param>
        /// <param name="timeToWait">if a thread owns the lock, spend up to this time to wait for it to become released. For
        /// actions such as calling the server to check key validity this should be a long time, for things like SQLite musta
        /// be brief.</param>
        public PaMutex(string mutexName) : this(mutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT)
        {
        }

        /// <param name="lockAndThrow">when true, a wait that ends without the mutex throws a
        /// TimeoutException instead of only leaving OwnsMutex false.</param>
        public PaMutex(string mutexName, TimeSpan timeToWait, bool DevLogIfTimesOut = true, bool lockAndThrow = false)
        {
            // Setup and acquisition failures are logged, not thrown. The instance then reports
            // OwnsMutex as false.
            try
            {
                this.TimeToWait = timeToWait;   // used for locking error reporting
                // Set before the wait so the timeout and exception logs can name the mutex.
                MutexNameLegal = mutexName;     // used for locking error reporting

                DateTime timeWaitingStart = DateTime.UtcNow;
                string threadHoldingLock = string.Empty;

                bool weOwnTheMutex = false;
                DateTime waitUntil;

                // The body runs at least once, so a zero timeToWait still makes one attempt.
                do
                {
                    lock (lockForLocks)
                    {
                        if (Locks.ContainsKey(MutexNameLegal))
                        {
                            // Ownership is tied to the managed thread id. The same thread takes
                            // the mutex again without waiting, and that nested instance is flagged
                            // reentrant.
                            if (Locks[MutexNameLegal].LockThreadId == Thread.CurrentThread.ManagedThreadId)
                            {
                                m_reentrantMutex = true; // multiple locks by one thread? sure!
                                weOwnTheMutex = true;
                            }
                            else
                            {
                                // for diagnostic purposes, collect thread callstack
                                threadHoldingLock = Locks[MutexNameLegal].LockObtainerCallStack;
                            }
                        }
                        else
                        {
                            // no lock exists, take ownership of the lock
                            Locks[MutexNameLegal] = new PaMutexLockInfo();
                            Locks[MutexNameLegal].LockThreadId = Thread.CurrentThread.ManagedThreadId;
                            // A stack trace is captured on every acquisition so a timed-out waiter
                            // can log who holds the lock.
                            Locks[MutexNameLegal].LockObtainerCallStack = Environment.StackTrace;
                            weOwnTheMutex = true;
                        }
                    }

                    if (weOwnTheMutex)
                    {
                        break;
                    }

                    // Polls every 25 ms outside lockForLocks. A 500 ms wait makes about 20
                    // attempts.
                    Thread.Sleep(25);

                    // UtcNow keeps the elapsed time unaffected by time zone or daylight saving
                    // changes.
                    waitUntil = DateTime.UtcNow;
                } while (waitUntil.Subtract(timeWaitingStart) < timeToWait);

                m_OwnsMutex = weOwnTheMutex;

                if (!m_OwnsMutex)
                { 
                    if (DevLogIfTimesOut)
                    {
                        string function = ExceptionExtensions.FullStack(); 

                        log.ErrorFormat("A mutex attempt failed =>{0}<=  WaitTime: {1}\r\nLock attempted by: {2}\r\n\r\nLock holder stack: {3}\r\n\r\n",
                            MutexNameLegal,
                            timeToWait,
                            function,
                            threadHoldingLock);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLog("An unexpected exception happened",
                    log,
                    70000,
                    ex,
                    true,
                    null,
                    ReflectionHelper.PrintNameVal(() => MutexNameLegal),
                    ReflectionHelper.PrintNameVal(() => timeToWait)
                    );
            }

            if (lockAndThrow && !m_OwnsMutex)
            {
                throw new TimeoutException(string.Format("Could not lock mutex {0} within {1}", MutexNameLegal, timeToWait));
            }
        }

        /// <summary>
        /// The finalizer passes disposing false, which never removes the entry. An undisposed owner
        /// keeps the name locked until ResetMutex.
        /// </summary>
        ~PaMutex()
        {
            Dispose(disposing:false);
        }

        /// <summary>
        /// Use it in a using block. Only a non-reentrant owner's Dispose releases the name, so
        /// nested instances on the same thread leave it held for the outer one.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing:true);
        }

        /// <param name="disposing">tf disposing is false do not call held objects</param>
        private void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        // Only the explicit Dispose path reaches here, so the finalizer is no
                        // longer needed.
                        GC.SuppressFinalize(this);

                        // A nested instance owns the mutex but must not release it. Only the outer
                        // acquisition removes the entry.
                        if (m_OwnsMutex && !m_reentrantMutex)
                        {
                            lock (lockForLocks)
                            {
                                // if we are the last nesting level, release
                                if (Locks.ContainsKey(MutexNameLegal))
                                {
                                    Locks.Remove(MutexNameLegal);
                                }
                            }
                        }
                    }

                    disposed = true;
                }
            }
            catch (Exception ex)
            {
                EH.StdLog("Disposing PaMutex",
                    log,
                    70000,
                    ex,
                    true,
                    null,
                    ReflectionHelper.PrintNameVal(() => MutexNameLegal));
            }
        }

        public override string ToString()
        {
            return this.MutexNameLegal;
        }

        public string MutexNameLegal = string.Empty;
    }

    public class PaMutexLockInfo
    {
        /// <summary>
        /// The thread which owns the lock
        /// </summary>
        public int LockThreadId;

        /// <summary>
        /// When the lock was obtained, the callstack attempting to claim it
        /// </summary>
        public string LockObtainerCallStack = string.Empty;
    }
}
