using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Works out which incoming chat messages produce mobile pushes or local notices for one circle
    /// host. It also loads and reports the stored dismissals for the current master profile.
    /// </summary>
    public class NotificationHubHost
    {
        private static IPALog log { get { if (m_log == null) m_log = Logging.GetClassLogger(""); return m_log; } }
        private static IPALog m_log = null;
        /// <summary>
        /// This is static, so every instance shares it. Each constructor overwrites it with
        /// "{AppID}-NotificationHubHost", and that name is the mutex that serialises message
        /// handling, MPF refresh and dismissal loading.
        /// </summary>
        static string m_InstanceMutexName = String.Empty;


        public MasterProfileSettings MyMPFCached;
        public NotificationHubSharedDb NotifDismissalsCached = null;
        private FendaDorHost Host = null;

        public MessagesPCL.DevicePlatform MyDevicePlatformCached = MessagesPCL.DevicePlatform.PLATFORM_UNSPECIFIED;

        /// <summary>
        /// The constructor's default stays in place until UpdateCachedMPF runs. After that it holds
        /// the profile's setting for the global context key, or the default when that key is missing.
        /// </summary>
        NotificationSettingsForContext m_NotifSettingGlobal = NotificationSettingsForContext.GetDefault();
        Dictionary<string, NotificationSettingsForContext> notifSettingWithContext = new Dictionary<string, NotificationSettingsForContext>();

        /// <summary>
        /// MinValue stands when there is no circle config for the AppID, so the join-time check
        /// then lets every message through.
        /// </summary>
        private DateTime m_DateTimeCircleJoined = DateTime.MinValue;

        public NotificationHubHost(FendaDorHost host)
        {
            Host = host;
            m_InstanceMutexName = string.Format("{0}-{1}", Host.AppID, this.GetType().Name);
            // Subscribe before any MPF is cached, so a profile change that arrives during start-up
            // still refreshes the cache.
            Host.ProfileUpdate += NotifHubProfileUpdateHandler;
            ClientCircleConfig clientCircle = FendaDorConfig.GetCircleConfigFromAppID(host.AppID);
            if (clientCircle != null)
                m_DateTimeCircleJoined = clientCircle.DateCircleCreatedJoinedUTC;
        }

        /// <summary>
        /// MPF is cached and db is loaded, so reconcile
        /// </summary>
        public void PostMPFLoadInit()
        {
            // The cached MPF must exist first, because LoadOnDiskNTF builds the dismissal file
            // path from MyMPFCached.MasterProfileID.
            UpdateCachedMPF();
            LoadOnDiskNTF();
        }


        /// <summary>
        /// Calculate rules and create notifications for message that we just got from server
        /// </summary>
        /// <param name="msg"></param>
        internal void HandleIncomingMessage(MessageWithUserID msg)
        {
            try
            {
                // if the first two checks (time checks) fail, we'll skip creating any notifications for this message.
                bool isWithinAgeThreshold = true;
                // The message age is converted to whole days before comparing. A message exactly
                // MAX_NOTIF_AGE_IN_DAYS old still passes, because the test is "<=".
                isWithinAgeThreshold = StringExtension.ToInt32(DateTime.UtcNow.Subtract(msg.MsgTime).TotalDays) <= FendaDorConfig.Settings.MAX_NOTIF_AGE_IN_DAYS;

                // don't notify for messages created before this circle was joined, since we'll be notifying everyone else anyway.
                if (isWithinAgeThreshold)
                {
                    // The comparison is strict, so a message stamped at exactly the join time is
                    // also discarded.
                    isWithinAgeThreshold = msg.MsgTime > m_DateTimeCircleJoined;

                    if (!isWithinAgeThreshold)
                        log.InfoFormat("Discarding notif gen'd prior to join: {0}", msg.MsgID);
                }

                if (isWithinAgeThreshold)
                {
                    // The final argument is passed as true. The wait is MUTEX_MEDIUM_WAIT, which
                    // is 20 seconds.
                    using (PaMutex m = new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))    // want to make sure we don't need two instance of NotificationHubHost at once, so we wait our whole medium time (20secs)
                    {
                        // first handle dismissals before we consider any other messages...
                        if (msg.MsgType == (int)NotificationHubGlobal.SpecialMsgTypes.Dismissal)
                        {
                            // A dismissal is recorded only when its Context names the current
                            // user's master profile. Dismissals addressed to other profiles are
                            // ignored.
                            if (StringExtension.EqualsInsensitive(msg.Context, Host.PeerCache.GetMasterProfileCurrentUser().MasterProfileID))
                                NotificationHubGlobal.Instance.RecordIncomingRTMDismissalMyMasterProfile(msg.MarkupText);
                        }

                        //...then handle regular chat messages...
                        else if (msg.IsChatMsg() && !msg.IsEditDeleteMarkup())
                        {
                            // check to see if we're processing this message for my master profile
                            MasterProfileSettings mpf = Host.PeerCache.GetMasterProfileForDeviceID(msg.UserID);
                            // A sender device with no known MPF gets a warning and nothing more.
                            // No notification is created for it.
                            if (mpf != null)
                            {
                                string mpfForMessage = mpf.MasterProfileID;

                                // Messages from my own master profile can trigger pushes to other
                                // members. Messages from anyone else can only create a local
                                // notice for me.
                                if (mpfForMessage == MyMPFCached.MasterProfileID)
                                    HandleMessageMyMasterProfile(msg, mpfForMessage);
                                else
                                    HandleMessageNotMyMasterProfile(msg, mpfForMessage);    // we're notifying because someone else's message may mention us
                            }
                            else
                                log.WarnFormat("{0} could not get MPF for message, skipping message {1} for circle {2}", new StackFrame().GetMethod().Name, msg.MsgID, msg.AppID);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Every failure is logged together with the message and then swallowed, so one bad
                // message never stops the caller's processing loop.
                EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => msg));
            }
        }

        /// <summary>
        /// Need to determine if we should be sending a mobile push notification for this message
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="mpfForMessage"></param>
        void HandleMessageMyMasterProfile(MessageWithUserID msg, string mpfForMessage)
        {
            // Push evaluation runs on a background task, so HandleIncomingMessage returns without
            // waiting for it. Its exceptions are caught inside the task, because nothing awaits
            // the task.
            Task.Factory.StartNew(() =>
                {
                    ElapsedTimer timer = new ElapsedTimer(new StackFrame().GetMethod().Name);

                    try
                    {
                        // Only the device that sent the message queues pushes. Other devices of
                        // the same profile skip the work, so each push is sent once.
                        if (msg.UserID.EqualsInsensitive(FendaDorConfig.DeviceProfileID)) // we need to perform mobile push because the message is coming from this device
                        {
                            // need to range check the user against the message's channel member list (e.g. only notify you if the person was in the topic when the msg was submitted)
                            List<string> channelMembers = Host.GetChannelMembersMasterProfileIDs(msg.ChannelID);

                            List<string> targetDevicesToNotify = new List<string>();

                            List<NotificationSettingsForPrincipal> allCircleMembersWithMobileDevices = Host.SoMgr.GetCopyMPFNotifRulesForMPFWithActiveMobileDevices();
                            // Recipients are limited to members of the message's channel.
                            allCircleMembersWithMobileDevices.RemoveAll(x => !channelMembers.Contains(x.PrincipalID));  // remove members who weren't in the channel when the message was sent
                            // The sender's own profile is removed, so nobody receives a push for
                            // their own message.
                            allCircleMembersWithMobileDevices.RemoveAll(x => x.PrincipalID == Host.PeerCache.GetMasterProfileCurrentUser().MasterProfileID); // remove the current master profile

                            foreach (NotificationSettingsForPrincipal rulesetForPrincipal in allCircleMembersWithMobileDevices)
                            {
                                string rulesetPrincipalID = rulesetForPrincipal.PrincipalID;
                                NotificationSettingsForContext ruleForGlobalContext = null;
                                // Each principal's rules are looked up under the global context
                                // key. A principal with no entry is logged and skipped rather than
                                // pushed to.
                                if (rulesetForPrincipal.NotificationSettings.TryGetValue("B7B0B3FE-2854-4D7A-B3DF-DE66EBA74BEC", out ruleForGlobalContext))
                                {
                                    // A match adds all of that principal's active mobile device
                                    // IDs at once.
                                    if (DoesRuleMatch(ruleForGlobalContext.MobileKeywordMatch, msg))    // provide the source message and check if it matches the settings criteria
                                        targetDevicesToNotify.AddRange(rulesetForPrincipal.DeviceIDs);
                                }
                                else
                                    EH.StdLog("No notif rule was found. Possibly corrupt notif rule JSON. Sam's phone was not getting notifs", log, 70000, null, true, 5,
                                        ReflectionHelper.PrintNameVal(() => rulesetPrincipalID));
                            }

                            // send mobile push notifications if we have anything queued up
                            if (targetDevicesToNotify.Count > 0)
                            {
                                log.InfoFormat("{0} is generating push notifications for {1} mobile devices", new StackFrame().GetMethod().Name, targetDevicesToNotify.Count);

                                // Pushes for all matching devices go into a single queue call.
                                NotificationHubGlobal.Instance.QueueUpMobilePushNotificationsForDevices(msg, targetDevicesToNotify);
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => msg), ReflectionHelper.PrintNameVal(() => mpfForMessage));
                    }
                    timer.ElapsedMs("Done");
                });
        }

        void HandleMessageNotMyMasterProfile(MessageWithUserID msg, string mpfForMessage)
        {
                // Any platform other than Desktop, iOS or Android leaves the setting empty, and
                // DoesRuleMatch returns false for an empty setting.
                string notifSetting = string.Empty;
                if (MyDevicePlatformCached == MessagesPCL.DevicePlatform.PLATFORM_WINDOWS)
                    notifSetting = m_NotifSettingGlobal.ComputerKeywordMatch;
                else if (MyDevicePlatformCached == MessagesPCL.DevicePlatform.PLATFORM_IOS || MyDevicePlatformCached == MessagesPCL.DevicePlatform.PLATFORM_ANDROID)
                    notifSetting = m_NotifSettingGlobal.MobileKeywordMatch;

                if (DoesRuleMatch(notifSetting, msg))
                {
                    NotificationHubGlobal.Instance.RecordNotificationInLocalDb(msg, Host, mpfForMessage);
                }
        }

        /// <summary>
        /// Returns true when the setting equals the match-all marker. Otherwise it returns true if
        /// any keyword appears in the markup text. Null, empty or throwing input gives false.
        /// </summary>
        bool DoesRuleMatch(string notifSetting, MessageWithUserID msg)
        {
            bool retval = false;

            try
            {
                if (notifSetting.NotNullEmpty())
                {
                    // This exact value matches every message without any keyword search.
                    if (notifSetting == "9164DCF8-6EDD-42CB-9090-598BEED3E8C4")
                        retval = true;
                    else
                    {
                        string searchHaystack = msg.MarkupText;
                        // Keywords are split on spaces, commas and semicolons, and empty pieces
                        // are dropped. The match is a case-sensitive substring test. For example,
                        // "urgent, bob" matches markup containing "bobby".
                        retval = notifSetting.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).ToList().Any(s => searchHaystack.Contains(s));
                    }
                }
            }
            catch(Exception e)
            {
                EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => notifSetting));
            }

            return retval;
        }




        void NotifHubProfileUpdateHandler(object sender, EventArgs e)
        {
            try
            {
                // The cast throws for any other EventArgs type, and that exception is logged by
                // the catch below.
                PeerDetailsUpdatedEventArgs args = (PeerDetailsUpdatedEventArgs)e;

                log.InfoFormat("{0} for MPFID:{1}  m_currentHost:{2} ", new StackFrame().GetMethod().Name, args.MasterProfileID, Host);
                // Only updates to the current user's profile refresh the cache. Other members'
                // updates are ignored here.
                if (args.MasterProfileID == Host.PeerCache.GetMasterProfileCurrentUser().MasterProfileID)
                {
                    UpdateCachedMPF();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// This function allows us to get the lastest copy of the mpf from the peer cache
        /// in case for some reason the credentials we're using to connect or send messages
        /// are outdated - this would occur because we didn't recreate this object (the host object)
        /// when we just changed the mpf
        /// </summary>
        void UpdateCachedMPF()
        {
            using (PaMutex m = new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
            {
                MyDevicePlatformCached = Host.PeerCache.GetDevicePlatform(Host.PeerCache.GetMasterProfileCurrentUser().MasterProfileID, FendaDorConfig.DeviceProfileID);

                // don't just assign by reference - make a copy
                MyMPFCached = (MasterProfileSettings) Host.PeerCache.GetMasterProfileCurrentUser().DeepClone();
                if (MyMPFCached.NotificationSettings != null)
                {
                    // On a miss, TryGetValue sets the global setting to null, so the default
                    // takes its place.
                    if (!MyMPFCached.NotificationSettings.TryGetValue("B7B0B3FE-2854-4D7A-B3DF-DE66EBA74BEC", out m_NotifSettingGlobal))
                        m_NotifSettingGlobal = NotificationSettingsForContext.GetDefault();
                }
            }
        }

        /// <summary>
        /// Load the database from disk so we don't have to do a network call
        /// </summary>
        internal void LoadOnDiskNTF()
        {
            bool needUpdate = false;
            using (PaMutex m = new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
            {
                try
                {
                    log.InfoFormat("{0} for circle {1}", new StackFrame().GetMethod().Name, Host.AppID);
                    // Start from an empty database, so a missing or unreadable file still leaves a
                    // non-null cache.
                    NotifDismissalsCached = new NotificationHubSharedDb();
                    string ntfFilePath = NotificationHubSharedDb.GetMasterProfileNTFFilePath(Host, MyMPFCached.MasterProfileID);
                    if (File.Exists(ntfFilePath))
                    {
                        NotificationHubSharedDb ntfFromDisk = JsonConvert.DeserializeObject<NotificationHubSharedDb>(File.ReadAllText(ntfFilePath));
                        // The file path is not part of the serialised JSON, so it has to be set
                        // again after deserialising.
                        ntfFromDisk.SetJsonFilePath(ntfFilePath);
                        NotifDismissalsCached = ntfFromDisk;
                        // The flag is set only after the file has been read and parsed
                        // successfully, so a failed load raises no change event.
                        needUpdate = true;
                        List<string> dismissedIDs = NotifDismissalsCached.AllEntries.Values.Select(qry => qry.psnhubr_NotificationID).ToList();
                        NotificationHubGlobal.Instance.CacheSharedDismissalsForHost(dismissedIDs);
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => Host.AppID));
                }
            }

            if (needUpdate)
            {
                // The event is fired after the mutex has been released, so handlers that re-enter
                // this host cannot deadlock on it.
                NotificationHubGlobal.Instance.FireNotificationsChangedEvent(null, null);
            }
        }

        /// <summary>
        /// Send pending dismissals to MPF - notifications are displayed no longer in "My Notifications" since the MyDismissal field has been set
        /// </summary>
        public void PeriodicProcessLocalDismissals()
        {
            try
            {
                List<NotificationHubDismissalRecord> pendingDismissals = NotificationHubGlobal.Instance.GetPendingDismissalsForHost(Host.AppID);
                if (pendingDismissals.Count > 0)
                {
                    // Local pending dismissals are marked as recorded only when the server call
                    // reports success. On failure they stay pending for the next periodic pass.
                    if (Host.SoMgr.SCU_RecordDismissals(MyMPFCached.MasterProfileID, pendingDismissals))
                    {
                        NotificationHubGlobal.Instance.DismissalsRecorded(pendingDismissals);
                    }
                }

            }
            catch (Exception e)
            {
                EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => Host.AppID));
            }
        }


    }

}
