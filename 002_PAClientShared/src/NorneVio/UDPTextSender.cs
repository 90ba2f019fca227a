/*
 * Sends queued log text as UDP datagrams to a configured IPv4 address on port 6868, using one
 * background thread. Callers add text with QueueSendOperation. The thread started by Start drains
 * up to 100 entries per pass, removes an entry only after it is sent, and pauses between passes.
 * The destination comes from FendaDorConfig.Settings and is changed at run time by the UDP logging
 * special command through UdpLoggingControl. InitNetworking applies it by building the socket and
 * endpoint. m_queueLock is taken around reading and removing the queue head and around replacing
 * or clearing the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using Newtonsoft;
using Newtonsoft.Json;

namespace NorneVio
{
    public class UdpTextSender
    {
        #region members

        private static IPALog m_log = null;
        static private IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger(LoggingShared.SHARED_LOG_FILE_NAME);
                }
                return m_log;
            }
        }

        /// <summary>
        /// Fixed destination port; only the address can be configured.
        /// </summary>
        const int UDP_PORT = 6868;

        /// <summary>
        /// Null while UDP logging is off; entries handled while it is null count as sent and are
        /// discarded.
        /// </summary>
        Socket m_Socket;
        IPAddress m_destAddress;
        IPEndPoint m_endPoint;

        Thread m_mainThread;
        /// <summary>
        /// Checked only at the top of the sender loop, so after Stop the thread exits once its
        /// current pass and sleep finish.
        /// </summary>
        bool m_Stopped;

        #endregion

        public static UdpTextSender Instance
        {
            get { return _instance; }
        }

        private UdpTextSender()
        {
        }//CTOR

        /// <summary>
        /// Each call starts another thread running ProcessQueuedEntries.
        /// </summary>
        public void Start()
        {
            try
            {
                // mark our control variable
                m_Stopped = false;

                m_mainThread = new Thread(new ThreadStart(ProcessQueuedEntries));
                m_mainThread.Start();
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Only sets the flag; it does not wait for the thread to end.
        /// </summary>
        internal void Stop()
        {
            m_Stopped = true;
        }

        #region constants
        public const string MAGIC_EXPANDING_WIDTH = "MAGIC_EXPANDING_WIDTH";
        /// <summary>
        /// Widest logger name seen so far; it starts at 25 and only grows.
        /// </summary>
        internal static int m_maxEncounteredLoggerNameLength = 25;

        /// <summary>
        /// GetUdpFormatStringAdjusted replaces the MAGIC_EXPANDING_WIDTH token with a negative
        /// width, which left-aligns the logger name column.
        /// </summary>
        public static string LOG_FORMAT_FOR_UDP = "{0}\t{1} {2,-3} {3," + MAGIC_EXPANDING_WIDTH + "} -{4,-6} {5}";

        #endregion

        #region members

        /// <summary>
        /// Reconfigures only when the setting holds a valid IPv4 address. An empty or invalid value
        /// leaves the current socket as it is.
        /// </summary>
        public void ProcessSetting()
        {
            string ip = string.Empty;
            // read the log destination from our settings
            if (FendaDorConfig.Settings != null)
            {
                ip = FendaDorConfig.Settings.UDPLogDestination;
            }
            if (ip.IsValidIPV4())
            {
                InitNetworking(ip);
            }
        }

        private void InitNetworking(string ipDest)
        {
            try
            {
                // Both callers check IsValidIPV4 before calling this; any exception here is logged
                // and swallowed.
                lock (m_queueLock)
                {
                    // Create a UDP socket object
                    m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                    // record the destination address and the UDP port for sending network messages to
                    m_destAddress = IPAddress.Parse(ipDest);
                    m_endPoint = new IPEndPoint(m_destAddress, UDP_PORT);
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ex.PrintNameVal(() => ipDest));
            }
        }
        internal void UdpLoggingControl(bool enableLogging, string ipAddress)
        {
            try
            {
                // Holds the named settings mutex, with the MUTEX_SHORT_WAIT timeout, while the
                // destination is changed and saved.
                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                {
                    if (enableLogging)
                    {
                        FendaDorConfig.Settings.UDPLogDestination = ipAddress;
                    }
                    else
                    {
                        FendaDorConfig.Settings.UDPLogDestination = String.Empty;

                        lock (m_queueLock)
                        {
                            // drop the socket so nothing more is sent
                            m_Socket = null;
                        }
                    }
                    // After saving, ProcessSetting rebuilds the socket when a valid address was
                    // stored. When logging was switched off the destination is empty, so the
                    // socket stays null.
                    FendaDorConfig.Settings.Save();
                    ProcessSetting();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ipAddress.PrintNameVal(() => ipAddress), enableLogging.PrintNameVal(() => enableLogging));
            }
        }

        internal void ProcessSpecialCommand(string markup, SpecialCommandInfo info)
        {
            try
            {
                string args;
                // DidProcess is set as soon as the command is recognised, even if the arguments
                // turn out to be unusable.
                if (SpecialCommands.GetSpecialCommand(markup, SpecialCommands.Commands.SPECIAL_COMMAND_UDP_LOGGING, out args))
                {
                    info.DidProcess = true;
                    string serverName = string.Empty;
                    string ipAddress = string.Empty;

                    if (args.Length > 0)
                    {
                        var ss = new System.Diagnostics.StackFrame();
                        log.InfoFormat("{0} args {1}", ss.GetMethod().Name, args);

                        // Any argument containing "on" (case-insensitive, trimmed) selects the
                        // built-in UDP_LOGGING_SERVER host name. Anything else is taken as a host
                        // name, an IP address or "off".
                        if (args.ContainsInsensitiveTrim("on"))
                        {
                            serverName = UDP_LOGGING_SERVER;
                        }
                        else
                        {
                            serverName = args;
                        }
                    }

                    if (serverName.EqualsInsensitiveTrim("off"))
                    {
                        info.EndUserMessage = "UDP logging is now off.";
                        log.InfoFormat("{0} switching UDP logging off", new System.Diagnostics.StackFrame().GetMethod().Name);
                    }
                    else
                    {
                        // Names that are not IPv4 addresses are resolved through DNS, and the
                        // first InterNetwork address is used. If none is found, ipAddress stays
                        // empty.
                        if (serverName.IsValidIPV4())
                        {
                            ipAddress = serverName;
                        }
                        else
                        {
                            var ss = new System.Diagnostics.StackFrame();
                            // only need to resolve that hostname
                            foreach (IPAddress value in Dns.GetHostAddresses(serverName))
                            {
                                if (value.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    ipAddress = value.ToString();
                                    break;
                                }
                            }
                            log.InfoFormat("{0} ipAddress is {1}", ss.GetMethod().Name, ipAddress);
                        }

                        if (ipAddress.IsValidIPV4() == false)
                        {
                            // This message survives only on the disable path below, because a
                            // valid address overwrites it.
                            info.EndUserMessage = string.Format("UDP logging is disabled due to invalid IP address: {0}", ipAddress);
                        }
                    }

                    // An IPv4 address, or a name that resolves to one, enables logging and saves
                    // it as the destination. "Off" or no usable address disables logging and
                    // clears the stored destination.
                    if (ipAddress.IsValidIPV4())
                    {
                        UdpLoggingControl(enableLogging: true, ipAddress: ipAddress);
                        info.EndUserMessage = string.Format("UDP logging is now set to {0}", ipAddress);
                    }
                    else
                    {
                        UdpLoggingControl(enableLogging: false, ipAddress: string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // A DNS failure or any other exception disables logging and reports the exception
                // message to the user.
                EH.StdLogException(log, ex, markup.PrintNameVal(() => markup));
                UdpLoggingControl(enableLogging: false, ipAddress: string.Empty);
                info.EndUserMessage = string.Format("UDP logging is disabled due to exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Only records the address and builds the socket. Unlike UdpLoggingControl, it does not
        /// change the saved setting.
        /// </summary>
        internal void SetLogDestination(string udpLogDestination)
        {
            m_udpLogDestination = udpLogDestination;
            if (m_udpLogDestination.IsValidIPV4())
            {
                InitNetworking(m_udpLogDestination);
            }
        }

        const string UDP_LOGGING_SERVER = "udplog.example";

        private string m_udpLogDestination = string.Empty;
        #endregion

        #region queues
        /// <summary>
        /// Holds at most 5001 entries, because QueueSendOperation still enqueues when the count is
        /// exactly 5000.
        /// </summary>
        private ConcurrentQueue<string> m_QueuedItems = new ConcurrentQueue<string>();
        private object m_queueLock = new object();



        void ProcessQueuedEntries()
        {
            try
            {
                var ss = new System.Diagnostics.StackFrame();
                log.InfoFormat("{0}-{1} has initiated operations...", GetType().Name, ss.GetMethod().Name);

                ProcessSetting();

                while (true)
                {
                    if (m_Stopped)
                    {
                        break;
                    }

                    // Caps one pass at 100 entries before the sender sleeps.
                    const int MAX_LOG_ITEMS_TO_PULL = 100;

                    for (int counter = 0; counter < MAX_LOG_ITEMS_TO_PULL; counter++)
                    {
                        string information = string.Empty;
                        bool gotit = false;
                        lock (m_queueLock)
                        {
                            // Look at the element at the head of the queue.
                            if (m_QueuedItems.TryPeek(out information))
                            {
                                gotit = true;
                            }
                            else
                            {
                                // nothing to do, take a break
                                break;
                            }
                        }

                        if (gotit)
                        {
                            // The entry is only peeked before sending and is dequeued after
                            // success. A failed send leaves the same entry at the head, to be
                            // retried after the 30-second wait.
                            if (true == SendEntryToNetwork(information))
                            {
                                lock (m_queueLock)
                                {
                                    string result2;
                                    m_QueuedItems.TryDequeue(out result2);
                                }
                            }
                            else
                            {
                                // Wait a loooong time to try sending another block if network send failed
                                ClientShared.SleepSafe(NETWORK_SEND_FAILED_WAIT_PERIOD_MS);
                                break;
                            }
                        }
                    }

                    // Pauses 2 seconds between passes while a socket exists, and 20 seconds while
                    // logging is off.
                    ClientShared.SleepSafe((m_Socket == null) ? 20000 : 2000);
                }

                log.InfoFormat("{0} is exiting the thread...", ss.GetMethod().Name);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        const int SANITY_MAX_ITEMS = 5000;
        /// <summary>
        /// Can be called from any thread. Once the queue is over the limit, new entries are dropped
        /// and a message is logged at level 60000 (PALogLevel.Warn).
        /// </summary>
        public void QueueSendOperation(string information)
        {
            try
            {
                lock (m_queueLock)
                {
                    int numberOfItems = m_QueuedItems.Count;
                    if (numberOfItems <= SANITY_MAX_ITEMS)
                    {
                        m_QueuedItems.Enqueue(information);
                    }
                    else
                    {
                        EH.StdLog("Discarding entry due to full queue LOGONCE 10", log, 60000, null, false, 10);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, information.PrintNameVal(() => information));
            }
        }
        #endregion



        const int MAX_LEN_UDP_MESSAGE = 3000;
        const int NETWORK_SEND_FAILED_WAIT_PERIOD_MS = 30000; //30000 is 30 seconds
        const int UDP_SEND_EXCEPTION_LOG_EVERY_TIMES = 25;
        private bool SendEntryToNetwork(string information)
        {
            bool result = false;
            try
            {
                // m_Socket is nullified when UDP logging stops
                if (m_Socket == null)
                {
                    // With no socket the entry counts as sent, so the sender removes it instead of
                    // retrying.
                    result = true;
                }
                else
                {
                    // TruncateDotDotDot cuts the text to 3000 characters before ASCII encoding,
                    // which turns non-ASCII characters into '?'.
                    Byte[] datagram = Encoding.ASCII.GetBytes(information.TruncateDotDotDot(MAX_LEN_UDP_MESSAGE));

                    // Send a UDP datagram
                    m_Socket.SendTo(datagram, m_endPoint);

                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Every failure returns false. Socket exceptions are logged only when the counter
                // is a multiple of 25 (the 1st, 26th, 51st and so on); other exceptions are logged
                // every time.
                if(ex is SocketException)
                {
                    //
                    // just do tracing occassioanlly so we can see it in
                    // UDPlogger output when needed
                    //
                    if ((m_SocketExceptionCounter % UDP_SEND_EXCEPTION_LOG_EVERY_TIMES) == 0)
                    {
                        var ss = new System.Diagnostics.StackFrame();
                        log.InfoFormat("{0}-{1} got socket exception #{2}, this is expected due to iOS/Android(?) suspend model. {3}",
                                        GetType().Name, ss.GetMethod().Name, m_SocketExceptionCounter, ex.Message);
                    }
                    m_SocketExceptionCounter++;
                    // start counting again once the counter passes the Int32 range
                    if (m_SocketExceptionCounter > Int32.MaxValue)
                    {
                        m_SocketExceptionCounter = 0;
                    }
                }
                else
                {
                    EH.StdLogException(log, ex, information.PrintNameVal(() => information));
                }
            }
            return result;
        }

        private long m_SocketExceptionCounter = 0;

        /// <summary>
        /// This function is intended to be used as both an Adjust (auto expand width) of the header
        /// and the LOG_FORMAT_FOR_UDP value
        /// </summary>
        internal static string GetUdpFormatStringAdjusted(string loggerName)
        {
            // expand to the greatest value
            if (loggerName.Length > m_maxEncounteredLoggerNameLength)
            {
                m_maxEncounteredLoggerNameLength = loggerName.Length;
            }
            // Example: a 30-character logger name raises the width to 30 and yields "{0}\t{1}
            // {2,-3} {3,-30} -{4,-6} {5}". Later, shorter names keep the width at 30, so the
            // columns stay aligned.
            return LOG_FORMAT_FOR_UDP.Replace(MAGIC_EXPANDING_WIDTH, "-" + m_maxEncounteredLoggerNameLength.ToString());
        }

        #region singleton
        /// <summary>
        /// Created during type initialization and exposed through Instance. The private constructor
        /// means no other instance can be made outside the class.
        /// </summary>
        static UdpTextSender _instance = new UdpTextSender();
        #endregion

    }//eoc
}//eons
