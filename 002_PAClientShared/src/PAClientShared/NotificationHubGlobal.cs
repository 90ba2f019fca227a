/*
 * Keeps the client's notification list, its local and shared dismissals, and a queue of mobile
 * push work items in one process-wide instance backed by a JSON-persisted local db. Incoming
 * notifications are recorded through RecordNotificationInLocalDb and announced to listeners
 * through a throttled NotificationsChanged raise, and readers get sorted, filtered,
 * dismissal-aware copies from GetAllEntries. User dismissals are saved locally, flagged for cloud
 * up-sync until DismissalsRecorded clears them, and sent in real time to the owning host when it
 * is loaded. A System.Threading timer, first due after 25 s and then every 30 s, posts pending
 * push work items to the web service, and QueueUpMobilePushNotificationsForDevices pulls that tick
 * in to 2 s. Shared state is guarded by a mutex named after the type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MessagesPCL;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace PAClientShared
{
    public class NotificationHubGlobal
    {
        /// <summary>
        /// Message types handled before ordinary chat messages; Dismissal is the type
        /// SendRealTimeDismissal sends.
        /// </summary>
        public enum SpecialMsgTypes
        {
            Dismissal = (int)MessageTypes.NotificationDismissed
        }

        /// <summary>
        /// Backing field for the log property, which creates it on first use.
        /// </summary>
        private static IPALog m_log = null;
        /// <summary>
        /// In-memory copy of the persisted local db, loaded once in the constructor; most reads and
        /// writes below happen inside the m_InstanceMutexName mutex, and changes are written back
        /// through its Save or ...AndSave members.
        /// </summary>
        private NotificationHubLocalDb NotifHubLocalDb = null;

        /// <summary>
        /// Set to the type name in the constructor, so every PaMutex in this class uses the same
        /// name and the guarded sections exclude one another.
        /// </summary>
        static private String m_InstanceMutexName = String.Empty;
        /// <summary>
        /// True only while PersistToDisk is running its Save; static, so it can be read without the
        /// instance.
        /// </summary>
        public static bool PersistToDiskMode = false;

        /// <summary>
        /// Takes change requests from RecordNotificationInLocalDb and, through ActionRequested
        /// wired in the constructor, calls FireNotificationsChangedEvent.
        /// </summary>
        private ActionThrottler m_actionThrottler = null;
        /// <summary>
        /// Both values are passed only to the ActionThrottler constructor, which decides how they
        /// are applied.
        /// </summary>
        private const int REFRESH_DELAY_SECS = 500;
        private const int MAX_ALLOWABLE_DELAY_SECS = 5;
        /// <summary>
        /// A public delegate field rather than an event, so outside code can also assign or invoke
        /// it directly.
        /// </summary>
        public EventHandler NotificationsChanged;

        private Timer m_MainTimer = null;
        /// <summary>
        /// True from the moment a send pass halts the timer until it restarts it; MainTimerRoutine
        /// and FireTimerSoon read it through IsTimerInProgress to stay out of a running pass.
        /// </summary>
        private bool m_MainTimerInProgress = false;
        /// <summary>
        /// Timer values are milliseconds: 25000 before the first tick, 2000 when a new work item
        /// should go out soon, 30000 between regular ticks.
        /// </summary>
        private const long MAIN_TIMER_STARTUP_INTERVAL = 1000L * 25;
        private const long MAIN_TIMER_FIRE_SOON_INTERVAL = 1000L * 2;
        private const long MAIN_TIMER_INTERVAL = 1000L * 30;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }

        /// <summary>
        /// Created by the static initializer, so the constructor's disk load and timer start run
        /// once, when the type is initialized.
        /// </summary>
        private static NotificationHubGlobal _instance = new NotificationHubGlobal();
        /// <summary>
        /// Set once registration succeeds or the platform is iOS; until then every send pass tries
        /// it again.
        /// </summary>
        private bool m_registerDeviceMPNComplete = false;

        /// <summary>
        /// IDs handed in through CacheSharedDismissalsForHost; kept only in memory here and used by
        /// GetAllEntries to hide entries.
        /// </summary>
        public HashSet<string> GlobalDismissedNotifications = new HashSet<string>();

        private NotificationHubGlobal()
        {
            // A failure anywhere in setup is logged and leaves the instance partly built, for
            // example with no loaded db or no timer.
            try
            { //Note: don't make calls to native interface in constructors

                m_InstanceMutexName = String.Format("{0}", GetType().Name);
                m_actionThrottler = new ActionThrottler(GetType().Name, REFRESH_DELAY_SECS, MAX_ALLOWABLE_DELAY_SECS);
                m_actionThrottler.ActionRequested += FireNotificationsChangedEvent;

                // The load runs inside the named mutex so it cannot overlap any other section
                // guarded by the same name.
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    NotifHubLocalDb = BasePersistedJson.LoadJsonObject<NotificationHubLocalDb>();
                }

                if (m_MainTimer == null)
                {
                    // Timer callbacks run on thread-pool threads, so MainTimerRoutine can overlap
                    // other calls into this class; hence the mutex and the in-progress flag.
                    m_MainTimer = new Timer(MainTimerRoutine, null, MAIN_TIMER_STARTUP_INTERVAL, MAIN_TIMER_INTERVAL);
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


        public static NotificationHubGlobal Instance {
            get {
                return _instance;
            }
        }

        public void Stop()
        {
            try
            {
                if (m_MainTimer != null)
                {
                    // Infinite due time and period halt ticks; a later FireTimerSoon, or the end
                    // of a send pass already running, calls Change again and restarts them.
                    m_MainTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Runs on each tick: skips when a pass is already running, otherwise hands off to
        /// AttemptSendPendingMpnWorkItems, which halts the timer for its own duration.
        /// </summary>
        private void MainTimerRoutine(object state)
        {
            log.DebugFormat("{0} fired {1}", MethodBase.GetCurrentMethod().DeclaringType.Name, new StackFrame().GetMethod().Name);

            // Prevent TIMER from kicking off a second call while the first is still in process			
            if (IsTimerInProgress())
            {
                log.InfoFormat("{0}-{1} timer is already in progress", GetType().Name, new StackFrame().GetMethod().Name);
                return;
            }

            AttemptSendPendingMpnWorkItems();
        }

        /// <summary>
        /// Registers this device for push notifications with the web service until a call succeeds;
        /// it runs at the start of every send pass, so a false result or an exception is retried on
        /// the next tick.
        /// </summary>
        private void RegisterDeviceMPN()
        {
            try
            {
                if (!m_registerDeviceMPNComplete)
                {
                    // iOS counts as registered without any web call.
                    if (DeviceProfileInfo.GetDevicePlatform() == DevicePlatform.PLATFORM_IOS)
                    {
                        // we don't do this for iOS
                        m_registerDeviceMPNComplete = true;
                        return;
                    }
                    dtoMpnDeviceRegister record = new dtoMpnDeviceRegister();
                    record.DeviceID = FendaDorConfig.DeviceProfileID;
                    record.DevicePlatform = DeviceProfileInfo.GetDevicePlatform();

                    string serObjToSend = JsonConvert.SerializeObject(record);
                    log.InfoFormat("{0} about to call WS", new StackFrame().GetMethod().Name);
                    string wsJson = ClientShared.Instance.m_webService.DoWebStuff(string.Empty, serObjToSend);
                    dtoResult wsResults = JsonConvert.DeserializeObject<dtoResult>(wsJson);
                    // Only a true Result marks registration done; a false one is logged and
                    // retried on the next pass.
                    if (wsResults.Result)
                    {
                        m_registerDeviceMPNComplete = true;
                    }
                    log.InfoFormat("{0} WS result {1}", new StackFrame().GetMethod().Name, wsResults);
                }
            }
            catch (Exception ex)
            {
                // Transient errors get a one-line info entry, others the full exception log; in
                // both cases the flag stays false.
                if (ex.IsTransientException())
                {
                    // swallow and log it, so it doesnt spam us
                    log.InfoFormat("{0} got {1}", new StackFrame().GetMethod().Name, ex.Message);
                }
                else
                {
                    EH.StdLogException(log, ex);
                }
            }
        }

        /// <summary>
        /// Returns at once and, on a background task, asks the service to reset the unseen count
        /// for every mobile device registered locally; a failure is only logged and not retried.
        /// </summary>
        public void ClearUnseenNotifCountMPN()
        {
            Task.Factory.StartNew(() =>
                {
                    using (MethodLoggerX.Log(""))
                    {
                        try
                        {
                            List<string> syncableDevices = ClientShared.Instance.MobileDeviceCache.GetAllMobileDevicesLocallyRegistered();
                            // With no registered devices no web call is made.
                            if (syncableDevices.Count > 0)
                            {
                                dtoMpnClearUnseenNotifCount record = new dtoMpnClearUnseenNotifCount();
                                record.DeviceIDs = syncableDevices;
                                log.InfoFormat("{0} about to call WS for {1} devices", new StackFrame().GetMethod().Name, record.DeviceIDs.Count);
                                string serObjToSend = JsonConvert.SerializeObject(record);
                                string wsJson = ClientShared.Instance.m_webService.DoWebStuff(string.Empty, serObjToSend);
                                dtoResult wsResults = JsonConvert.DeserializeObject<dtoResult>(wsJson);
                                if (!wsResults.Result)
                                {
                                    log.InfoFormat("{0} failed: {1}", new StackFrame().GetMethod().Name, wsResults.MessageText);
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.IsTransientException())
                            {
                                log.InfoFormat("{0} got {1}", new StackFrame().GetMethod().Name, ex.Message);
                            }
                            else
                            {
                                EH.StdLogException(log, ex);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// One send pass: under the mutex it marks the pass as running, halts the timer and takes
        /// the work items still flagged for cloud up-sync; outside the mutex it registers the
        /// device and posts all items in one call; then it restarts the 30 s schedule and clears
        /// the flag, on success and on exception alike.
        /// </summary>
        private void AttemptSendPendingMpnWorkItems()
        {
            try
            {
                List<NotificationHubMpnWorkItemRecord> workItems = null;

                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    m_MainTimerInProgress = true;
                    m_MainTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    // Items queued after this point are not in the list, so this pass neither
                    // sends them nor passes them to the completion call.
                    workItems = (List<NotificationHubMpnWorkItemRecord>)NotifHubLocalDb.LocalMpnWorkItems.Values.Where(qry => qry.psnhubr_NeedsCloudUpSync).ToList().DeepClone();

                }

                // get out of the mutex before we call a webservice, so other guys can get at the db

                RegisterDeviceMPN();

                // An empty snapshot skips the web call but still restarts the timer below.
                if (workItems.Count > 0)
                {
                    dtoMpnWorkItems dtoWorkItems = new dtoMpnWorkItems();
                    dtoWorkItems.WorkItemList = new List<dtoMpnWorkItem>();
                    // Each record becomes one DTO item carrying its app ID, target devices and
                    // notification ID; two queued records give a WorkItemList of two in a single
                    // request.
                    foreach (NotificationHubMpnWorkItemRecord entry in workItems)
                    {
                        dtoMpnWorkItem item = new dtoMpnWorkItem();
                        item.AppID = entry.psnhubr_AppID;
                        item.DeviceIDs = entry.DeviceIDs;
                        item.SourceMsgID = entry.psnhubr_NotificationID;
                        dtoWorkItems.WorkItemList.Add(item);
                    }

                    log.InfoFormat("{0} about to call WS", new StackFrame().GetMethod().Name);
                    string serObjToSend = JsonConvert.SerializeObject(dtoWorkItems);
                    string wsJson = ClientShared.Instance.m_webService.DoWebStuff(string.Empty, serObjToSend);
                    dtoResult wsResults = JsonConvert.DeserializeObject<dtoResult>(wsJson);
                    log.InfoFormat("{0} WS result {1}", new StackFrame().GetMethod().Name, wsResults);
                    // On a false Result nothing is marked complete, so the same items stay flagged
                    // and go out again on the next pass.
                    if (wsResults.Result)
                    {
                        using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                        {
                            NotifHubLocalDb.RecordMpnWorkItemsAsCompleteAndSave(workItems);
                        }
                    }
                }

                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    // Restart with a full 30 s delay rather than the 2 s interval, and clear the
                    // flag inside the same mutex that FireTimerSoon checks against.
                    m_MainTimer.Change(MAIN_TIMER_INTERVAL, MAIN_TIMER_INTERVAL);
                    m_MainTimerInProgress = false;
                }

            }
            catch (Exception ex)
            {
                // Same cleanup as the normal path, so a failed pass does not leave the timer
                // halted or the flag stuck at true.
                EH.StdLogException(log, ex);
                m_MainTimerInProgress = false;
                m_MainTimer.Change(MAIN_TIMER_INTERVAL, MAIN_TIMER_INTERVAL);
            }

        }

        /// <summary>
        /// Reads the flag under the mutex so it sees the value the send pass last wrote there.
        /// </summary>
        private bool IsTimerInProgress()
        {
            bool retVal = false;
            using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
            {
                retVal = m_MainTimerInProgress;
            }
            return retVal;
        }

        /// <summary>
        /// Pulls the next tick in to 2 s; while a pass is running it does nothing, because that
        /// pass reschedules to 30 s when it ends, so a newly queued item then waits for the
        /// following tick.
        /// </summary>
        private void FireTimerSoon()
        {
            try
            {
                if (m_MainTimer != null)
                {
                    if (IsTimerInProgress())
                    {
                        log.InfoFormat("{0} cannot adjust timer, timer currently firing", new StackFrame().GetMethod().Name);
                    }
                    else
                    {
                        log.InfoFormat("{0}", new StackFrame().GetMethod().Name);
                        using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                        {
                            m_MainTimer.Change(MAIN_TIMER_FIRE_SOON_INTERVAL, MAIN_TIMER_INTERVAL);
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
        /// Records under the mutex, then asks the throttler rather than the event itself to
        /// announce the change, after the mutex is released.
        /// </summary>
        internal void RecordNotificationInLocalDb(MessageWithUserID msg, FendaDorHost host, string mpfIDForSource)
        {
            using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
            {
                NotifHubLocalDb.RecordNotification(msg, host, mpfIDForSource);
            }
            m_actionThrottler.RequestAction();
        }

        /// <summary>
        /// Scans every notification for a matching paqre_SourceMsgID instead of using the
        /// dictionary key; returns null when none matches or on error.
        /// </summary>
        public PaQueryResultEntry GetEntryByMsgID(string msgID)
        {
            PaQueryResultEntry match = null;
            try
            {
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    match = NotifHubLocalDb.AllNotifications.Values
                        .Where(qry => qry.paqre_SourceMsgID == msgID).FirstOrDefault();
                    if (match != null)
                    {
                        // The converted type is written onto the entry held in the db itself, so
                        // later reads see it, but nothing here saves it to disk.
                        if (match.paqre_PaObjectType == PaObjectType.ContextIndeterminate)
                        {
                            // attempt to sync everything up
                            match.paqre_PaObjectType = PaConverters.GetPaObjectTypeForOldNotification(match);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return match;
        }

        /// <summary>
        /// Returns a newest-first list of the notifications, filtered by search terms and, unless
        /// bShowDismissed, by dismissal, with display fields filled in; on error it returns
        /// whatever list was built so far.
        /// </summary>
        public List<PaQueryResultEntry> GetAllEntries(string defImage, string searchFilterTerms = "", bool bShowDismissed = false)
        {
            List<PaQueryResultEntry> retVal = new List<PaQueryResultEntry>();

            ElapsedTimer elt = new ElapsedTimer(new StackFrame().GetMethod().Name);
            try
            {
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    // Hidden set is the local dismissals plus the shared IDs in
                    // GlobalDismissedNotifications; the HashSet drops duplicates and makes each
                    // lookup below constant time.
                    List<string> nonSharedDismissals = NotifHubLocalDb.LocalDismissals.Values.Select(qry => qry.psnhubr_NotificationID).ToList();
                    foreach (string msg in GlobalDismissedNotifications)
                    {
                        nonSharedDismissals.Add(msg);
                    }

                    HashSet<string> hashDismissed = new HashSet<string>(nonSharedDismissals);
                    // Descending on paqre_SourceDateUTC puts the newest notification first.
                    retVal = (List<PaQueryResultEntry>)NotifHubLocalDb.AllNotifications.Values.OrderByDescending(qry => qry.paqre_SourceDateUTC).ToList().DeepClone();
                    if (searchFilterTerms.NotNullEmpty())
                    {
                        // Splits on single spaces, so "a  b" gives "a", "" and "b"; the empty term
                        // is skipped below.
                        string[] searchTermList = System.Text.RegularExpressions.Regex.Split(searchFilterTerms, " ");
                        for (int i = retVal.Count - 1; i >= 0; i--) // use a descending for so as to preserve order
                        {
                            bool entryMatched = true;
                            string testAgainstStr = retVal[i].paqre_ChannelName + retVal[i].paqre_CircleName + retVal[i].paqre_NotifEntryMessage;
                            // Every non-blank term must appear, ignoring case, somewhere in
                            // channel name + circle name + message; "budget q3" keeps an entry
                            // whose circle is "Q3 Team" and whose message mentions "budget", in
                            // either order.
                            foreach (string each in searchTermList)
                            {
                                if (!each.NotNullEmpty()) continue; //Blank Search term, continue

                                if (!testAgainstStr.ContainsInsensitive(each))
                                {
                                    entryMatched = false;
                                    break;
                                }
                            }

                            if (!entryMatched)
                            {
                                // Removing at i shifts only entries after i, which are already
                                // checked, so walking downward still visits each entry once.
                                retVal.RemoveAt(i);
                            }
                        }
                    }

                    if (!bShowDismissed) 
                    { // by default do NOT show dismissed notifications
                        // Dismissal filtering comes after the search filter and matches on
                        // paqre_SourceMsgID.
                        retVal.RemoveAll(s => hashDismissed.Contains(s.paqre_SourceMsgID));
                    }
                }

                // Done outside the mutex, on the returned list only.
                foreach (PaQueryResultEntry each in retVal)
                {
                    PopulateTransientProperties(each, defImage);
                    PopulateDismissed(each);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => searchFilterTerms), ReflectionHelper.PrintNameVal(() => bShowDismissed));
            }

            elt.ElapsedMs("done");
            return retVal;
        }

        /// <summary>
        /// Marks only locally recorded dismissals; an entry hidden only through
        /// GlobalDismissedNotifications reads false here when bShowDismissed shows it.
        /// </summary>
        private void PopulateDismissed(PaQueryResultEntry entry)
        {
            entry.paqre_Dismissed_transient = NotifHubLocalDb.LocalDismissals.ContainsKey(entry.paqre_SourceMsgID);
        }



        /// <summary>
        /// Stores a dismissal that arrived in real time for the user's own profile: the record
        /// holds only the message ID, gets false where user dismissals pass true for
        /// queueForCloudUpsync, is not sent on to a host, and the change event is raised directly
        /// rather than throttled.
        /// </summary>
        public void RecordIncomingRTMDismissalMyMasterProfile(string messageID)
        {
            try
            {
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    PaQueryResultEntry entry = new PaQueryResultEntry
                    {
                        paqre_SourceMsgID = messageID,
                    };
                    NotifHubLocalDb.RecordLocalDismissalAndSave(entry, false);
                }
                FireNotificationsChangedEvent(null, null);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Queues one push work item for the message and devices, flagged for cloud up-sync and
        /// saved at once, then pulls the timer in so the send pass runs in about 2 s instead of up
        /// to 30 s.
        /// </summary>
        public void QueueUpMobilePushNotificationsForDevices(MessageWithUserID msg, List<string> deviceIDs)
        {
            try
            {
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    NotificationHubMpnWorkItemRecord record = new NotificationHubMpnWorkItemRecord();
                    record.psnhubr_AppID = msg.AppID;
                    record.psnhubr_NeedsCloudUpSync = true;
                    record.psnhubr_NotificationID = msg.MsgID;
                    record.psnhubr_SourceCreateDateUTC = G.TimeFix.UtcNow;
                    record.DeviceIDs = deviceIDs;
                    NotifHubLocalDb.RecordMpnWorkItemAndSave(record);
                }
                FireTimerSoon();
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Grooms old entries, then returns this host's dismissals still flagged for cloud up-sync;
        /// the caller hands the sent ones to DismissalsRecorded to clear the flag. The app ID match
        /// ignores case, and a null appID yields an empty list.
        /// </summary>
        public List<NotificationHubDismissalRecord> GetPendingDismissalsForHost(string appID)
        {
            List<NotificationHubDismissalRecord> pendingEntries = new List<NotificationHubDismissalRecord>();
            try
            {
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    NotifHubLocalDb.GroomOldEntries();
                    pendingEntries = (List<NotificationHubDismissalRecord>)NotifHubLocalDb.LocalDismissals.Values
                        .Where(qry => qry.psnhubr_AppID.ToLower() == appID.ToLower() && qry.psnhubr_NeedsCloudUpSync).ToList().DeepClone();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => appID));
            }
            return pendingEntries;
        }

        /// <summary>
        /// Saves without taking the mutex; PersistToDiskMode is true only while this Save runs.
        /// </summary>
        internal void PersistToDisk()
        {
            PersistToDiskMode = true;
            NotifHubLocalDb.Save();
            PersistToDiskMode = false;
        }

        internal void HideToast(string msgID)
        {
            ClientShared.Instance.PlatformSpecificHandler.HideToast(msgID);
        }

        /// <summary>
        /// Adds each ID to the in-memory shared set, skipping ones already there; no change event
        /// is raised, so the next GetAllEntries call is what hides them.
        /// </summary>
        public void CacheSharedDismissalsForHost(List<string> notifIDs)
        {
            try
            {
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    foreach (string id in notifIDs)
                    {
                        if (!GlobalDismissedNotifications.Contains(id))
                        {
                            GlobalDismissedNotifications.Add(id);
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
        /// Has the EventHandler signature so the throttler can call it; a throwing handler is
        /// logged and stops any handlers after it in the invocation list.
        /// </summary>
        public void FireNotificationsChangedEvent(object sender, EventArgs e)
        {
            try
            {
                if (NotificationsChanged != null)
                {
                    NotificationsChanged.Invoke(sender, e);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Clears the up-sync flag on each given dismissal by notification ID, warns about IDs no
        /// longer in the db, and saves once after the loop.
        /// </summary>
        internal void DismissalsRecorded(List<NotificationHubDismissalRecord> pendingEntries)
        {
            try
            {
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    foreach (NotificationHubDismissalRecord entry in pendingEntries)
                    {
                        if (NotifHubLocalDb.LocalDismissals.ContainsKey(entry.psnhubr_NotificationID))
                        {
                            NotifHubLocalDb.LocalDismissals[entry.psnhubr_NotificationID].psnhubr_NeedsCloudUpSync = false;
                        }
                        else
                        {
                            log.WarnFormat("{0} could not find entry {1}", new StackFrame().GetMethod().Name, entry.psnhubr_NotificationID);
                        }
                    }
                    NotifHubLocalDb.Save();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Dismisses every notification not yet dismissed locally, queuing each for cloud up-sync
        /// and sending each a real-time dismissal, then resets the unseen push count once instead
        /// of per entry; no NotificationsChanged is raised.
        /// </summary>
        public void DismissAllLocalEntries()
        {
            try
            {
                log.Info(new StackFrame().GetMethod().Name);
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    foreach (PaQueryResultEntry entry in NotifHubLocalDb.AllNotifications.Values)
                    {
                        NotificationHubDismissalRecord localDbRecord = null;
                        if (!NotifHubLocalDb.LocalDismissals.TryGetValue(entry.paqre_SourceMsgID, out localDbRecord))
                        {
                            RecordLocalAndPostDismissal(entry, true, false);
                        }
                    }
                }
                Instance.ClearUnseenNotifCountMPN();
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Blank IDs are ignored; the entry is found by dictionary key, and an unknown ID records
        /// nothing, yet the change event still fires.
        /// </summary>
        public void UserDismissedNotification(string messageID)
        {
            log.InfoFormat("{0} msgid {1}", new StackFrame().GetMethod().Name, messageID);
            if (messageID.NotNullEmpty())
            {
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    PaQueryResultEntry entry = null;
                    if (NotifHubLocalDb.AllNotifications.TryGetValue(messageID, out entry))
                    {
                        RecordLocalAndPostDismissal(entry, true, true);
                    }
                }
                FireNotificationsChangedEvent(null, null);
            }
        }

        /// <summary>
        /// Callers hold the mutex. Steps run in order: save locally, send the real-time message,
        /// then optionally start the background count reset; an exception from the save stops the
        /// later steps.
        /// </summary>
        private void RecordLocalAndPostDismissal(PaQueryResultEntry entry, bool queueForCloudUpsync, bool clearMPNCount)
        {
            NotifHubLocalDb.RecordLocalDismissalAndSave(entry, queueForCloudUpsync);
            SendRealTimeDismissal(entry);
            if (clearMPNCount)
            {
                Instance.ClearUnseenNotifCountMPN();
            }
        }

        /// <summary>
        /// Static, so it needs no instance; fills the display date once and sets the profile image
        /// path from the entry's host, or defaultImagePath when the app ID maps to no host.
        /// </summary>
        public static void PopulateTransientProperties(PaQueryResultEntry entry, string defaultImagePath) // we can speed this up by caching calls to different hosts
        {
            try
            {
                Dictionary<string, string> cachedMD5s = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

                // date
                if (entry.paqre_SourceDateFormatted_transient.IsNullEmpty())
                {
                    // Converted to local time first: a UTC time of 14:05 on a UTC+2 machine shows
                    // as 16:05, with the date in MM/dd/yyyy order.
                    entry.paqre_SourceDateFormatted_transient = entry.paqre_SourceDateUTC.ToLocalTime().ToString("MM/dd/yyyy HH:mm");
                }

                //target image
                string imageMD5Path = string.Empty;
                if (cachedMD5s.TryGetValue(entry.paqre_SourceMPFID, out imageMD5Path))
                {
                    entry.paqre_UIProfileImagePath_transient = imageMD5Path;
                    return;
                }

                // Looked up through PaConverters, whereas SendRealTimeDismissal looks hosts up
                // through ClientShared.Instance.
                FendaDorHost host = PaConverters.GetFendadorHostByID(entry.paqre_AppID);
                if (host == null)
                {
                    entry.paqre_UIProfileImagePath_transient = defaultImagePath;
                }
                else
                {
                    entry.paqre_UIProfileImagePath_transient = PaConverters.GetImageMD5Path(host, entry.paqre_SourceMPFID);
                }
                cachedMD5s[entry.paqre_SourceMPFID] = entry.paqre_UIProfileImagePath_transient;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }

        }

        private void SendRealTimeDismissal(PaQueryResultEntry entry)
        {
            // A failure here is only logged, so the local dismissal the caller already saved stays
            // in place.
            try
            {
                // The real-time dismissal is sent only when the app is loaded in FendaDors.
                // Otherwise it is skipped, and the lookup logs a warning.
                FendaDorHost host = ClientShared.Instance.GetFendadorHostByID(entry.paqre_AppID);
                if (host != null)
                {
                    // The payload is the dismissed message ID, typed NotificationDismissed (the
                    // value SpecialMsgTypes.Dismissal mirrors) and addressed to the host's master
                    // ID.
                    host.SendTransientEncrypted(MessageTypes.NotificationDismissed, MessageSubTypes.NOTIFICATION_DISMISSAL, entry.paqre_SourceMsgID, string.Empty, host.GetMasterID(), string.Empty, string.Empty, string.Empty, false);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }
    }
}
