using System;
using System.Diagnostics;
using System.Linq;
using System.Net;

namespace NorneVio
{
    public static class ExceptionExtensions
    {
        static IPALog m_log = null;
        /// <summary>
        /// LAZY INSTNACE!     http://csharpindepth.com/Articles/General/Singleton.aspx guaranteeing the value is never null
        /// </summary>
        private static IPALog log
        {
            get
            {
                if (m_log == null)
                    m_log = Logging.GetClassLogger("");
                return m_log;
            }
        }

        /// <summary>
        /// Combines ex.ToString(), the exception's own trace and the current call stack, skipping
        /// the first 3 frames.
        /// </summary>
        public static string FullStack(this Exception ex)
        {
            // This text is returned if building the stack itself throws.
            string sFullStack = "Failure in ExceptionExtensions::FullStack";
            try
            {
                sFullStack = ex.ToString();
                sFullStack += "\r\nFULL STACK:\r\n";
                StackTrace stStandardCallingStack = new StackTrace(3, true);
                StackTrace stException = new StackTrace(ex, true);
                sFullStack += stException.ToString() + stStandardCallingStack.ToString();
            }
            catch (Exception)
            {
                //Do not use the logger here due to recursion issues.
            }
            return sFullStack;
        }

        /// <summary>
        /// Show the full stack from the point GetFullStack() is called.
        /// </summary>
        /// <returns>string</returns>
        public static string FullStack()
        {
            string sFullStack = string.Empty;
            try
            {
                sFullStack = "FULL STACK:\r\n";
                // Frame 0 is this method, so skipping 2 frames starts the trace at the caller's
                // caller.
                StackTrace stStandardCallingStack = new StackTrace(2, true);    //skip everything prior to the caller to this method, true = include file and line info
                sFullStack += stStandardCallingStack.ToString();
            }
            catch (Exception)
            {
                //Do not use the logger here due to recursion issues.
            }
            return sFullStack;
        }

		        /// <summary>
		        /// Returns true for any WebException, any TimeoutException or a message match, and
		        /// sets timedOut in each of those cases. onLine is only ever set to false, on name
		        /// resolution failure, and is otherwise left as the caller passed it.
		        /// </summary>
		        public static bool IsTransientException(this Exception ex, string hint, ref bool onLine, out bool timedOut)
        {
            bool isTransient = true;
            timedOut = false;
            if (ex is WebException)
            {
                WebException wexc = ex as WebException;
                if (wexc.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    log.InfoFormat("{0} got a name resolution failure, this happens normally when offline. resourceName: {1}", EH.GetCallingMethodName(), hint);
                    onLine = false;
                }
                else if (wexc.Status == WebExceptionStatus.Timeout)
                {
                    //Do not show a popup, this happens normally over network connections.
                    log.InfoFormat("{0} got a timeout, this happens normally due to network conditions. resourceName: {1}", EH.GetCallingMethodName(), hint);
                }
                else
                {
                    EH.StdLog("Unanticipated WebException LOGONCE 3", log, 60000, wexc, false, 3, ReflectionHelper.PrintNameVal(() => hint, false));
                }
                // Every WebException status is treated as transient and timed out, including the
                // unanticipated ones logged above.
                timedOut = true;
            }
            else if (ex is TimeoutException)
            {
                EH.StdLog("Timeout exc-toexxx LOGONCE 3 ", log, 60000, ex, false, 3, ReflectionHelper.PrintNameVal(() => hint, false));
                timedOut = true;
            }
            else if (ExceptionExtensions.IsTransientException(ex))
            {
                log.InfoFormat("{0} got a timeout, this happens normally due to network conditions. resourceName: {1}", EH.GetCallingMethodName(), hint);
                timedOut = true;
            }
            else
            {
                isTransient = false;
            }
            return isTransient;
        }

        /// <summary>
        /// Classifies by case-insensitive matching of message text, so it depends on the exact
        /// wording the runtime and services produce.
        /// </summary>
        public static bool IsTransientException(this Exception ex)
        {
            bool bIsTransient = false;
            if (ex.Message.ContainsInsensitiveTrim("has timed out") ||
                ex.Message.ContainsInsensitiveTrim("did not properly respond after a period of time") || //[Seen for blob uploads], stream=streamToWrite
                ex.Message.ContainsInsensitiveTrim("The request timed out") || //No repro found as it is sporadic between azure nodes. Seen for a blob download on mobile (this is from stream.readblock()
                                                                               // Connection reset by peer may mean that the Site is restarting/deploying/rebooting etc.
                ex.Message.ContainsInsensitiveTrim("Connection reset by peer") ||
                ex.Message.ContainsInsensitiveTrim("The underlying connection was closed") ||
                ex.Message.ContainsInsensitiveTrim("System.ObjectDisposedException: Cannot access a disposed object") ||
                ex.Message.ContainsInsensitiveTrim("status 503") //Azure Failure
                )
            {
                bIsTransient = true;
            }
            if (bIsTransient)
            {
                // Level 2 names the method that called IsTransientException.
                string s = EH.GetCallingMethodName(2);
                EH.LogOnce(log, 5, false, 60000, "Possibly transient timeout for remote call by {0}.  {1}", s, ex.Message);
            }
            return bIsTransient;
        }

        public static bool IsCloudNotFoundException(this Exception ex)
        {
            bool bIsCloudNotFound = false; ;
            // A null exception returns false.
            if (ex != null)
            {
                //Added for mobile downloading internals
                //{System.AggregateException: One or more errors occurred. ---> Microsoft.WindowsAzure.Storage.StorageException: The remote server returned an error: (404) Not Found. ---> System.Net.WebException: The remote server returned an error: (404) Not Found.
                if (ex is AggregateException && ((ex as AggregateException).InnerExceptions[0].Message.Contains("404")))
                    bIsCloudNotFound = true;
                // Without the status code in the text, the storage client says the blob or container "does not exist".
                if (ex.HResult == -2146233088 && (ex.Message.Contains("404") || ex.Message.Contains("does not exist")))
                    bIsCloudNotFound = true;
            }
            return bIsCloudNotFound;
        }
    }
}
