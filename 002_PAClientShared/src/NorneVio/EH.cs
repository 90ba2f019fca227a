using MessagesPCL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;


namespace NorneVio
{
    /// <summary>
    /// Central logging helpers that build messages with call-site and stack details, and throttle
    /// repeats through LogOnce.
    /// </summary>
    public class EH
    {
        private static IPALog m_log = null;
        private static readonly Type ThisDeclaringType = typeof(EH);
        /// <summary>
        /// Shared throttle table keyed by the formatted message, ignoring case. Entries are added
        /// for each new message and are never removed, and LogOnce locks on it to read and write it.
        /// </summary>
        public static Dictionary<string, DateTime> dicLogMsgsAndTime = new Dictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Throttle table for the filter-id form of LogOnce: last write time per filter id.
        /// </summary>
        public static Dictionary<int, DateTime> dicFilterIdsAndTime = new Dictionary<int, DateTime>();

        /// <summary>
        /// Named int codes used where a log level or a timing threshold (ms) is expected.
        /// </summary>
        public static class ErrId
        {
            public const int DevMistake = PALogLevel.Error;
            public const int TimingThreshold4Sec = 4000;
        }

        /// <summary>
        /// Name/value pair of a captured variable or member, for the vals of StdLog and
        /// StdLogException; a value that cannot be read is given as null.
        /// </summary>
        public static KeyValuePair<string, object> Kv<T>(Expression<Func<T>> expr)
        {
            string name = string.Empty;
            object val = null;
            try
            {
                name = (expr.Body as MemberExpression)?.Member.Name ?? expr.Body.ToString();
                val = expr.Compile().Invoke();
            }
            catch (Exception)
            {
                // no logging here: Kv is built while logging
            }
            return new KeyValuePair<string, object>(name, val);
        }

        /// <summary>
        /// LAZY INSTNACE!     http://csharpindepth.com/Articles/General/Singleton.aspx guaranteeing the value is never null
        /// </summary>
        private static IPALog log
        {
            get
            {
                if (m_log == null)
                    m_log = Logging.GetClassLogger();
                return m_log;
            }
        }

        public static void StdLogException(IPALog ilog, Exception ex, params object[] vals)
        {
            // Frame 2 makes the logged method name the caller of StdLogException rather than this
            // method.
            StdLog(string.Empty, ilog, 70000, ex, false, null, 2, vals);
        }

        /// <summary>
        /// Call this in a method or delegate to get the current method name.  Usefu
        /// You can hard code the method name, but if you copy and paste, this can make a mistake.
        /// 
        /// </summary>
        /// <param name="msg"></param>
        /// <param name=""></param>
        public static string MethodName([CallerMemberName] string callerName = "")
        {
            return callerName;
        }

        /// <summary>
        /// Doesn't throw an exception due to the crash mechanisim
        /// </summary>
        /// <param name="ilog"></param>
        /// <param name="dto"></param>
        /// <param name="ex"></param>
        /// <param name="fmtMsgForUser"></param>
        /// <param name="fmt1"></param>
        /// <param name="fmt2"></param>
        /// <param name="fmt3"></param>
        /// <param name="vals"></param>
        public static void DtoResultFailForUserStdLogException(IPALog ilog, dtoResult dto, Exception ex, string fmtMsgForUser, object fmt1, object fmt2, object fmt3, params object[] vals)
        {
            string str = string.Empty;
            // Formatting happens before dto.Failed, so a format error throws before the dto is
            // marked failed.
            str = string.Format(fmtMsgForUser, fmt1, fmt2, fmt3);
            dto.Failed(str);
            StdLog(str, ilog, 70000, ex, false, null, 2, vals);
        }

        /// <summary>
        /// Standard logging with no auto-increments for easy debugging of a call. This allows to also add details.
        /// </summary>
        /// <param name="logLevel"></param>
        /// <param name="ex"></param>
        /// <param name="vals"></param>
        public static void StdLogInfo(string msg, IPALog ilog, params object[] vals)
        {
            StdLog(msg, ilog, 40000, null, false, null, 2, vals);
        }

        /// <summary>
        /// Useful for logging from a static method.
        /// </summary>
        /// <returns>NOT the method type name, but instead the type name that defined the math</returns>
        public static string GetCallingMethodTypeName()
        {
            string name = string.Empty;
            try
            {
                // Frame 0 is this method and frame 1 its caller, so frame 2 is the caller's
                // caller.
                name = new StackTrace(0, true).GetFrame(2).GetMethod().DeclaringType.Name;
            }
            catch (Exception exc)
            {
                StdLogException(log, exc);
            }
            return name;
        }

        /// <summary>
        /// Useful for getting the name of the calling method. Uses reflection which 
        /// means it comes with a performance cost. Use only when it won't impact performance
        /// </summary>
        /// <returns></returns>
        public static string GetCallingMethodName(int levelsUp = 2)
		{
			string name = string.Empty;
			try {
				// Default levelsUp 2 skips this method and its direct caller.
				var frame = new StackTrace(0, true).GetFrame(levelsUp);
				name = frame.GetMethod().Name;
				// Constructors are reported as TypeName.ctor, because the bare name ".ctor" says
				// nothing about which type.
				if (name == ".ctor")
					name = $"{frame.GetMethod()?.DeclaringType?.Name}{name}";
			} catch (Exception exc) {
				StdLogException(log, exc);
			}
			return name;
		}

		/// <summary>
		/// Make sure you get the EXACT module you need.  EX <see cref="StdLog(string, IPALog, int, Exception, bool, Nullable{int}, int?, object[])">here</see>
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="ilog"></param>
		/// <param name="logLevel"></param>
		/// <param name="ex"></param>
		/// <param name="assert"></param>
		/// <param name="logOnceMinutes">If not null this is minutes between log messages.  null logs every time, but also logs even if the DebugFormat does not. So better to use non-zero value.</param>
		/// <param name="vals">Any object you want to pass. Ex int.Parse or other simple types</param>
        /// <summary>
        /// Short form: logs every time, at Error unless a level is given.
        /// </summary>
        public static void StdLog(string msg, IPALog ilog, int logLevel = PALogLevel.Error, Exception ex = null, bool assert = false)
        {
            EH.StdLog(msg, ilog, logLevel, ex, assert, null, 2);
        }

		public static void StdLog(string msg, IPALog ilog, int logLevel, Exception ex, bool assert, int? logOnceMinutes, params object[] vals)
        {
            // Passes frame 2 so the extra overload frame is skipped.
            EH.StdLog(msg, ilog, logLevel, ex, assert, logOnceMinutes, 2, vals);
        }
        public static void StdLog(string msg, IPALog ilog, int logLevel, Exception ex, bool assert, int? logOnceMinutes, int? frameToGet = 1, params object[] vals)
        {
            try
            {
                var frames = new StackTrace(0, true);
                int currentFrame = frameToGet ?? 1;
                StackFrame csf = null; /*calling stack frame*/
                // Walks down from the requested frame towards 1 until a frame exists. Frame 0,
                // which is StdLog itself, is never used.
                for (int level = currentFrame; level > 0; level--)
                {
                    csf = frames.GetFrame(level);
                    if (csf == null)
                    {
                        if (level == currentFrame)
                            EH.LogOnce(ilog, 5, true, 70000,
                                       "GetFrame failed on the specified frame: {0}", frameToGet);
                    }
                    else if (level < currentFrame)
                    {
                        EH.LogOnce(ilog, 5, true, 70000,
                                   "GetFrame eventually succeeded on frame: {0}", level);
                        break;
                    }
                    else
                    {
                        break; // found it, no more iterations necessary
                    }
                }

                if (csf == null)
                    EH.LogOnce(ilog, 5, true, 70000, "GetFrame failed to retrieve any frame.");

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0} - ", csf == null ? "StackFrame: 'csf' was NULL" : csf.GetMethod().Name);
                sb.AppendFormat("{0} ", msg);
                if (vals != null)
                {
                    foreach (var v in vals)
                        sb.AppendFormat("\r\n{0}", v);
                }
                if (ex != null)
                {
                    sb.AppendFormat("\r\n");
                    sb.AppendFormat("{0}", ex.FullStack());
                }
                var message = sb.ToString();
                // Throttling and level filtering happen in LogOnce. A null logOnceMinutes logs
                // every time.
                EH.LogOnce(ilog, logOnceMinutes, assert, logLevel, message);
            }
            catch (Exception)
            {
                //I don't want this to crash the thing I'm debugging, under cloud it also logs using this method, so it would recurse bad!
            }
        }

        /// <summary>
        /// Static (non extension version of LogOnce) so no need to ask to check: if (log != null)
        /// </summary>
        /// <param name="log"></param>
        public static void LogOnce(IPALog log, int? nWithinMinutes, bool bDoAssert, int level, string msgFormat, params object[] args)
        {
            // Returns without logging while no logger exists.
            if (log == null)
                return;   //Happens during some crash situations on startup
            bool bIsNewException = false;
            try
            {
                // A null window means no throttling: the message is always written.
                if (!nWithinMinutes.HasValue)
                    bIsNewException = true;

                // The message is formatted before the throttle check, so the same format with
                // different arguments is throttled separately.
                string msg = string.Format(msgFormat, args);

                lock (dicLogMsgsAndTime)
                {
                    if (bIsNewException == false)
                    {
                        TimeSpan tsLogMessageResendDelay = new TimeSpan(0, nWithinMinutes ?? int.MinValue, 0);
                        if (dicLogMsgsAndTime.ContainsKey(msg))
                        {
                            DateTime lastTimeWritten = dicLogMsgsAndTime[msg];
                            TimeSpan age = DateTime.Now.Subtract(lastTimeWritten);
                            // The check is strictly greater, so a repeat within the window is
                            // suppressed. Example: with a 5-minute window, a repeat after 3 minutes is
                            // dropped and one after 6 minutes is written.
                            if (age > tsLogMessageResendDelay)
                                bIsNewException = true;
                        }
                        else
                            bIsNewException = true;
                    }
                    //Update the saved message date
                    if (bIsNewException == true)
                        dicLogMsgsAndTime[msg] = DateTime.Now;
                }
                if (bIsNewException == true)
                {
                    log.LogAtLevel(ThisDeclaringType, msg, level);	//log controls if it gets displayed without having an object here to turn the debugger off manually.

                    if (bDoAssert)
                    {
                        EH.AssertBreakDebugger(msg);
                    }
                }
            }
            catch (FormatException fEx)
            {
                // On a bad format string the raw format is logged without throttling and without
                // the assert.
                log.LogAtLevel(ThisDeclaringType, msgFormat, level);	//log controls if it gets displayed without having an object here to turn the debugger off manually.
            }
            catch (Exception ex)
            {
                //Do nothing, cannot log the logger.
            }
        }

        /// <summary>
        /// Throttled by filter id rather than by text: after one write for a filter id, further
        /// calls with that id are dropped until msBetweenOccurrences have passed. Logs at Warn.
        /// </summary>
        public static void LogOnce(IPALog log, string formatString, int filterid, bool withStackTrace, int msBetweenOccurrences, params object[] args)
        {
            if (log == null)
                return;
            try
            {
                DateTime lastTimeWritten;
                lock (dicFilterIdsAndTime)
                {
                    if (dicFilterIdsAndTime.TryGetValue(filterid, out lastTimeWritten)
                        && DateTime.Now.Subtract(lastTimeWritten).TotalMilliseconds <= msBetweenOccurrences)
                        return;
                    dicFilterIdsAndTime[filterid] = DateTime.Now;
                }

                string msg = string.Format(formatString, args);
                if (withStackTrace)
                    msg += "\r\n" + Environment.StackTrace;
                log.LogAtLevel(ThisDeclaringType, msg, PALogLevel.Warn);
            }
            catch (FormatException)
            {
                log.LogAtLevel(ThisDeclaringType, formatString, PALogLevel.Warn);
            }
            catch (Exception)
            {
                //Do nothing, cannot log the logger.
            }
        }

        /// <summary>
        /// Condional debugging to break at this point
        /// </summary>
        /// <param name="sError"></param>
        /// <param name="args"></param>
        public static void AssertBreakDebugger(string theError)
        {
        }

        public static void LogAllModules()
        {
            IPALog log = Logging.GetClassLogger();
            try
            {
                String sInfo = String.Format("Genesis {0} {1}",
                    new StackFrame().GetMethod().Name,
                    "\r\n\r\n");
                //http://stackoverflow.com/questions/633716/how-to-get-version-of-a-file
                string[] listFiles = Directory.GetFiles(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "*.*", SearchOption.TopDirectoryOnly);
                int maxFileLength = 0;
                int maxDescriptorLength = 0;
                // Pass 0 only measures the column widths, and pass 1 writes the padded lines using
                // those widths.
                for (int dbgPass = 0; dbgPass <= 1; dbgPass++)
                {
                    foreach (string sFile in listFiles)
                    {
                        // Only .DLL and .EXE files next to the entry assembly are listed, matched
                        // regardless of case.
                        if (sFile.Right(4).ToUpper() == ".DLL" || sFile.Right(4).ToUpper() == ".EXE")
                        {
                            try
                            {
                                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(sFile);
                                string name = Path.GetFileName(versionInfo.FileName);
                                string fileDescriptor = versionInfo.FileDescription.NullSafeToString();
                                string fileVersion = versionInfo.FileVersion.NullSafeToString();
                                if (fileVersion.IsNullEmpty())
                                    fileVersion = versionInfo.ProductVersion.NullSafeToString();
                                if (versionInfo == null)
                                {
                                    log.InfoFormat("No info for {0}", Path.GetFileName(sFile));
                                }
                                else
                                {
                                    if (dbgPass == 0)
                                    {
                                        maxFileLength = Math.Max(maxFileLength, name.Length);
                                        maxDescriptorLength = Math.Max(maxDescriptorLength, fileDescriptor.Length);
                                    }
                                    else
                                    {
                                        // The version is padded to the width of the longest
                                        // description, not the longest version.
                                        sInfo += string.Format("{0} {1} {2} {3}",
                                            name.PadRight(maxFileLength),
                                            fileVersion.PadRight(maxDescriptorLength),
                                            fileDescriptor,
                                            "\r\n");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log.WarnFormat("{0} - {1}", sFile, ex.Message);
                            }
                        }
                    }
                }
                log.Info(sInfo);
            }
            catch (Exception ex)
            {
                StdLogException(log, ex);
            }
        }
    }
}
