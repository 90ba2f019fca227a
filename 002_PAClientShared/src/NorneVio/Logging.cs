using MessagesPCL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace NorneVio
{
    public class Logging
    {
        private static Dictionary<string, int> m_fileCount = new Dictionary<string, int>();
        public static IPALog GetClassLogger(string className = "")
        {
            IPALog log = null;
            if (className.Length == 0)
                className = EH.GetCallingMethodTypeName();
            if (AppLogger != null)
                log = AppLogger.GetLogger(className);
            else
                log = null;
            return log;
        }

		public static bool IsDebug()
		{
#if DEBUG
			return true;
#else
            return false;
#endif
		}
		/// <summary>
		/// Subloggers change the logging UDP for wcf logging, so may not want these in all cases. Only NLog supports the UDP change AFAIK on client/cloud with wrapper
		/// </summary>
		/// <param name="logID"></param>
		/// <returns></returns>
		public static IPALog GetSubLogger(string logID)
        {
            IPALog log = null;
            if (logID.Length == 0)
                logID = System.Guid.NewGuid().ToString();
            if (AppLogger != null)
                log = AppLogger.GetSubLogger(logID);
            return log;
        }
        public static string UDP_LOG_TIMESTAMP_FORMAT = "M-d-yy HH:mm:ss.fff";
        public static IPALog AppLogger = null;


        public static void LogSetErrorMessage(IPALog log, dtoResult result, string fmt, params object[] args)
        {
            String msg = string.Format(fmt, args);
            result.MessageText = msg;
            result.Result = false;
            log.Error(msg);
        }

        public static void LogSetErrorMessage(IPALog log, int level, dtoResult result, string fmt, params object[] args)
        {
            String msg = string.Format(fmt, args);
            result.MessageText = msg;
            result.Result = false;
            log.LogAtLevel(typeof(Logging), msg, level);
        }

        public static void LogExceptionSetErrorMessage(IPALog log, dtoResult result, Exception ex, string fmt, params object[] args)
        {
            string msg = "General failure: " + ex.Message;
            if (fmt.NotNullEmpty())
                msg = string.Format(fmt, args);
            result.MessageText = msg;
            result.Result = false;
            EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msg, false));
        }

        public static void LogObjectToTempFile(IPALog log, FendaDorHost host, object objToSerialize, string logMessage)
        {
            try
            {
                int i = 0;
                lock (m_fileCount)
                {
                    m_fileCount.TryGetValue(host.AppID, out i);
                    m_fileCount[host.AppID] = ++i;
                }
                Type t = objToSerialize.GetType();
                string fullPath = FendaDorHost.GetCircleInternalTempFileName(host.GetAppFolder());
                string fileName = string.Format("{0}-DBG-OBJ.txt ", i.ToString().PadLeft(8, '0'));
                fullPath = Path.Combine(Path.GetDirectoryName(fullPath), fileName);
                log.InfoFormat("{0} >> {1} << logging {2} to {3}", new StackFrame().GetMethod().Name, logMessage, t, fullPath);
                System.IO.File.WriteAllText(fullPath, JsonConvert.SerializeObject(objToSerialize, Formatting.Indented));
            }
            catch (Exception eh)
            {
                EH.StdLogException(log, eh);
            }
        }

        public static void LogFileToTempFile(IPALog log, FendaDorHost host, string fullPath, string logMessage)
        {
            try
            {
                int i = 0;
                lock (m_fileCount)
                {
                    m_fileCount.TryGetValue(host.AppID, out i);
                    m_fileCount[host.AppID] = ++i;
                }
                string destTempFile = FendaDorHost.GetCircleInternalTempFileName(host.GetAppFolder());
                string fileName = string.Format("{0}-DBG-FILE.txt ", i.ToString().PadLeft(8, '0'));
                destTempFile = Path.Combine(Path.GetDirectoryName(destTempFile), fileName);
                log.InfoFormat("{0} >> {1} << logging {2} to {3}", new StackFrame().GetMethod().Name, logMessage, fullPath, destTempFile);
                Paths.SafeCopy(fullPath, destTempFile, true);
            }
            catch (Exception eh)
            {
                EH.StdLogException(log, eh);
            }
        }
    }

    /// <summary>
    /// The coding pattern that mimics IDISPOSABLE that you can use to easily log method entry and exits and capture the timing for those methods
    /// It is not the fastest pattern for logging when disabled, but it is very concise and easy to understand if used just for specific verbose
    /// logging methods.
    /// usage: using(MethodLoggerX.Log()){}
    /// Or: using (MethodLoggerX.Log("SOURCE_TYPENAME")) {}
    /// </summary>
    public class MethodLoggerX : IDisposable
    {
        static IPALog m_log = null;
        string _methodName;
        Stopwatch _sw;
        /// <summary>
        /// LAZY INSTNACE!     http://csharpindepth.com/Articles/General/Singleton.aspx guaranteeing the value is never null
        /// </summary>
        static IPALog log
        {
            get
            {
                if (m_log == null)
                    m_log = Logging.GetClassLogger();
                return m_log;
            }
        }

        public static IDisposable Log(string callingMethodTypeHardcode = "")
        {
            string cmethod = string.Empty;
            if (callingMethodTypeHardcode.Length > 0)
                cmethod = callingMethodTypeHardcode;
            else
                cmethod = EH.GetCallingMethodName();
            return new MethodLoggerX(cmethod);
        }
        private MethodLoggerX(string methodName)
        {
            _methodName = methodName;
            _sw = new Stopwatch();

            _sw.Start();
            log.InfoFormat(">> Entering {0}", _methodName);
        }

        public void Dispose()
        {
            _sw.Stop();
            log.InfoFormat("<< Exiting {0}: elapsed Time: {1} ms", _methodName, _sw.ElapsedMilliseconds);
        }
    }
}
