using System;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Linq.Expressions;
using static PAClientShared.G;

namespace PAClientShared
{
    /// <summary>
    /// Generalization of a logging system for DraleVan client libraries - the upper library adapts this class to the OS specific idiom
    /// This allows learning in IOS to be translated directly into code that can be adapted to DotNet and visa versa
    /// </summary>
    public abstract class BaseSimplePaLogger : IPALog
    {
        /// <summary>
        /// The logger's own failures are reported through this class logger, created on first use.
        /// </summary>
        static IPALog m_log = null;
        static IPALog log
        {
            get
            {
                if ( m_log == null )
                {
                    m_log = Logging.GetClassLogger();
                }
                return m_log;
            }
        }

        // ConcurrentQueues implement lock free thread safe behavior - we use this because NSMutableArray is not thread safe
        static ConcurrentQueue<DateString> recentLog = new ConcurrentQueue<DateString>();

        // ConcurrentQueues implement lock free thread safe behavior - we use this because NSMutableArray is not thread safe
        static ConcurrentQueue<DateString> recentWarnings = new ConcurrentQueue<DateString>();

        // ConcurrentQueues implement lock free thread safe behavior - we use this because NSMutableArray is not thread safe
        static ConcurrentQueue<DateString> recentErrors = new ConcurrentQueue<DateString>();

        /// <summary>
        /// Snapshots are taken under the same lock the writers use, so a copy never lands mid-trim.
        /// </summary>
        public DateString[] Activity
        {
            get {
                lock (recentLog)
                {
                    return recentLog.ToArray();
                }
            }
        }
        public DateString[] Warnings
        {
            get
            {
                lock (recentWarnings)
                {
    	            return recentWarnings.ToArray();
                }
	        }
        }
        public DateString[] Errors
        {
            get
            {
                lock (recentErrors)
                {
                    return recentErrors.ToArray();
                }
            }
        }

        public string LoggerName = String.Empty;

        /// <summary>
        /// A copy of this logger named "LoggerName.logID"; it writes to the same queues and file.
        /// Derived classes may override to route subloggers elsewhere.
        /// </summary>
        /// <returns></returns>
        public virtual IPALog GetSubLogger( string logID)
        {
            BaseSimplePaLogger sub = (BaseSimplePaLogger)MemberwiseClone();
            sub.LoggerName = LoggerName + "." + logID;
            return sub;
        }

        /// <summary>
        /// APPLICATION Specific.  used to postfix the log lines.
        /// </summary>
        /// <returns></returns>
        public virtual string Suffix()
        {
            return "";
        }

        /// <summary>
        /// Static and shared by every logger instance. Only levels at or above it are kept, so the
        /// high default drops almost everything until SetLevel lowers it.
        /// </summary>
        public static int m_paUserDesiredLogLevel = 100000;

        /// <summary>
        /// One message goes to up to three in-memory queues, the console, a UDP sender and the log
        /// file. Any failure is caught so logging never throws to callers.
        /// </summary>
        private void LogIt( int thisLogLevel, string str)
        {
            try
            {
                // only output messages that are above the current log level setting
                if ( thisLogLevel >= m_paUserDesiredLogLevel)
                {
                    // Messages from a foreground thread get a "** UI **" marker; background
                    // threads get their managed thread ID instead.
                    if (Thread.CurrentThread.IsBackground == false)
                        str = String.Format("** UI ** {0} {1}", str, Suffix());
                    else
                    {
                        str = String.Format("ID: {0} {1} {2}", Thread.CurrentThread.ManagedThreadId, str, Suffix());
                    }
            
                    // The file path is fixed on first use and is static, so the rename check runs
                    // once per process.
                    if (string.IsNullOrEmpty(logFile))
                    {
                        logFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "log.txt");
                        RenameOldLogFile(System.IO.Path.ChangeExtension(logFile, ".old"));
                    }

                    // Errors and warnings also get their own queues, in addition to recentLog
                    // below.
                    if (thisLogLevel == PALogLevel.Error)
                    {
                        lock (recentErrors)
                        {
                            // make certain that we don't save too much information - this is a ring buffer, so only keep in memory
                            // the size that seems reasonable.  Note that there is a much larger storage of everything in the log file
                            // on disk
                            while (recentErrors.Count > 1000)
                            {
                                DateString removed;
                                recentErrors.TryDequeue(out removed);
                            }

                            DateString activity = new DateString
                            {
                                DatePart = DateTime.Now,
                                StringPart = str
                            };
                            recentErrors.Enqueue(activity);
                        }
                    }

                    if (thisLogLevel == PALogLevel.Warn)
                    {
                        lock (recentWarnings)
                        {
                            // make certain that we don't save too much information - this is a ring buffer, so only keep in memory
                            // the size that seems reasonable.  Note that there is a much larger storage of everything in the log file
                            // on disk
                            while (recentWarnings.Count > 1000)
                            {
                                DateString removed;
                                recentWarnings.TryDequeue(out removed);
                            }

                            DateString activity = new DateString
                            {
                                DatePart = DateTime.Now,
                                StringPart = str
                            };
                            recentWarnings.Enqueue(activity);
                        }
                    }

                    // Now all output goes to the same place
                    lock (recentLog)
                    {
                        // make certain that we don't save too much information - this is a ring buffer, so only keep in memory
                        // the size that seems reasonable.  Note that there is a much larger storage of everything in the log file
                        // on disk
                        while (recentLog.Count > 5000)
                        {
                            DateString removed;
                            recentLog.TryDequeue(out removed);
                        }

                        DateString activity = new DateString
                        {
                            DatePart = DateTime.Now,
                            StringPart = str
                        };
                        recentLog.Enqueue(activity);
                        
                        Console.WriteLine(str);

                        try
                        {
                            // The format receives, in order: device text, timestamp, thread ID,
                            // logger name, level name, message.
                            string msg = UdpTextSender.GetUdpFormatStringAdjusted(LoggerName);

                            ClientShared.Instance.UdpSenderSingleton.QueueSendOperation(
                                    String.Format(msg, DeviceInfoText,
                                             activity.DatePart.ToString(Logging.UDP_LOG_TIMESTAMP_FORMAT),
                                             Thread.CurrentThread.ManagedThreadId,
                                             LoggerName,
                                             PALogLevel.LevelToString( thisLogLevel ),
                                             activity.StringPart)
                                );

                            // log each time so that we can recover if the app crashes (resulting in lost log updates otherwise)
                            using(StreamWriter logger = System.IO.File.AppendText(logFile))
                            {
                                logger.WriteLine(str);
                            }
                        }
                        catch (IOException ioe)
                        {
                            // oh, well, no logging for us - but don't want to crash the app
                            Console.WriteLine( ioe );
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Derived classes are expected to set this to identify the device in UDP log lines.
        /// </summary>
        public static string DeviceInfoText = "Dev please implement DeviceName getter in derived class static ctor";

        static string logFile = "";

        /// <summary>
        /// Errors go only to the console, so a failed delete or move never stops logging.
        /// </summary>
        static void RenameOldLogFile(string oldLog)
        {
            try
            {
                if (File.Exists(logFile))
                {
                    if (File.Exists(oldLog))
                        System.IO.File.Delete(oldLog);
                    System.IO.File.Move(logFile, oldLog);
                }
            }
            catch(Exception ex)
            {
                // this should not stop the logging process, so just move on
                Console.WriteLine("{0}   {1}", ReflectionHelper.PrintNameVal(() => oldLog, false),ex);
            }
        }

        public void Debug( string fmt )
        {
            LogIt( PALogLevel.Debug, fmt);
        }

        public void DebugFormat(String fmt, params object[] args)
        {
            LogIt(PALogLevel.Debug, string.Format(fmt, args));
        }

        public void Error( string fmt)
        {
            LogIt( PALogLevel.Error, fmt);
        }

        public void ErrorFormat(String fmt, params object[] args)
        {
            LogIt(PALogLevel.Error, string.Format(fmt, args));
        }

        /// <summary>
        /// Return an object for logging purposes
        /// Most common usage will be to create a logger named to the class that logging
        /// is 
        /// </summary>
        /// <param name="loggerName"></param>
        /// <returns></returns>
        public virtual IPALog GetLogger( string loggerName)
        {
            BaseSimplePaLogger named = (BaseSimplePaLogger)MemberwiseClone();
            named.LoggerName = loggerName;
            return named;
        }           

        public void Info( string fmt)
        {
            LogIt( PALogLevel.Info, fmt);
        }

        public void InfoFormat(String fmt, params object[] args)
        {
            LogIt(PALogLevel.Info, string.Format(fmt, args));
        }

        public void LogAtLevel( Type declaringType, string msg, int logLevel)
        {
            LogIt( logLevel, msg);
        }

        /// <summary>
        /// Writes the static level, so it changes filtering for every logger, not just this one.
        /// </summary>
        public void SetLevel(int logLevel)
        {
            m_paUserDesiredLogLevel = logLevel;
        }

        public void Warn( string fmt)
        {
            LogIt( PALogLevel.Warn, fmt);
        }

        public void WarnFormat(String fmt, params object[] args)
        {
            LogIt(PALogLevel.Warn, string.Format(fmt, args));
        }

        /// <summary>
        /// Copies the activity queue and walks back from the newest entry, so later entries end up
        /// above earlier ones. It stops once the text reaches logSize, so the result can exceed
        /// logSize by one entry.
        /// </summary>
        public string GetMoreRecentEntries(int logSize)
        {
            string output = string.Empty;
            try
            {
                DateString[] entries;

                // avoid getting contention while enumerating the list as it could be changing while we iterate
                lock (recentLog)   
                {
                   entries = recentLog.ToArray();
                }

                int index = entries.Length - 1;
                while (output.Length < logSize && index >= 0)
                {
                    output = output + entries[index--] + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => logSize, false) });
            }
            return output;
        }

        /// <summary>
        /// WARN and ERR read their own queues. Any other level reads the full activity queue.
        /// </summary>
        public string GetMoreRecentEntries(int logSize, int logLevel)
        {
            string output = string.Empty;
            try
            {
                DateString[] entries;

                // avoid getting contention while enumerating the list as it could be changing while we iterate
                switch (logLevel)
                {
                    case PALogLevel.Warn:
                        lock (recentWarnings)
                        {
                            entries = recentWarnings.ToArray();
                        }
                        break;
                    case PALogLevel.Error:
                        lock (recentErrors)
                        {
                            entries = recentErrors.ToArray();
                        }
                        break;
                    default:
                        lock (recentLog)
                        {
                            entries = recentLog.ToArray();
                        }
                        break;
                }

                // newest first: walks back from the newest entry until logSize is reached
                int index = entries.Length - 1;
                while (output.Length < logSize && index >= 0)
                {
                    output = output + entries[index--] + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => logSize, false) });
            }
            return output;
        }
    }
}
/// <summary>
/// The common logging surface. The *Format methods pass their arguments to string.Format before the
/// level check.
/// </summary>
public interface IPALog
{
    void Debug( string fmt );
    void DebugFormat(String fmt, params object[] args);

    void Error( string fmt);
    void ErrorFormat(String fmt, params object[] args);

    void Info( string fmt);
    void InfoFormat(String fmt, params object[] args);

    void Warn( string fmt);
    void WarnFormat(String fmt, params object[] args);

    /// <summary>
    /// Log a message with the given log level
    /// Suggested:  LogAtLevel( this,streamPacket.Tag + " Sending");  ---> will log at extremely fine grained / noisy 
    /// </summary>
    /// <param name="declaringType"></param>
    /// <param name="msg"></param>
    /// <param name="logLevel"></param>
    void LogAtLevel( Type declaringType, string msg, int logLevel);

    /// <summary>
    /// Change the level of logging activity accordingly varbiose -> PALogLevel.EXTERNAL_DEBUG etc
    /// </summary>
    /// <param name="logLevel"></param>
    void SetLevel( int logLevel);

    /// <summary>
    /// A logger named className (usually the calling class).
    /// </summary>
    IPALog GetLogger( string className);

    /// <summary>
    /// A logger for one log ID under this one.
    /// </summary>
    IPALog GetSubLogger( string logID);

    /// <summary>
    /// The most recent in-memory entries of the given level, newest first, up to about logSize characters.
    /// </summary>
    string GetMoreRecentEntries(int logSize, int logLevel);
}
