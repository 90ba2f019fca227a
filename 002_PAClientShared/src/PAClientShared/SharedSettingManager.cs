/*
 * Keeps a circle's shared settings in memory and writes changes to them through cloud files: the
 * circle settings file, one settings file per channel, each master profile file and a per-profile
 * dismissals file. The usual write path opens a SoLockCloudFile for the target file, downloads it
 * with a lock, edits the downloaded copy, and then either uploads it or calls ReleaseLock on paths
 * that change nothing. CircleSettingsContainer and ChannelSettingsContainer hold the in-memory
 * copies. Initialize fills them at start-up, and LoadSettingsFromDisk replaces them when a
 * settings file on disk changes. Readers such as GetSecuritySettingsCopy take the circle mutex
 * (MutexName) or the per-circle channel mutex before touching them, and Initialize must run before
 * any member that reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MessagesPCL;
using Newtonsoft.Json;
using PAClientShared;

namespace PAClientShared
{
    public class SharedSettingManager
    {
        #region properties
        /// <summary>
        /// Creates the class logger on first use and keeps it in the static m_log. All instances
        /// and the static helpers such as RemoveMemberFromChannels therefore share one logger.
        /// </summary>
        private static IPALog log
        {
            get
            {
                if (m_log == null) m_log = Logging.GetClassLogger("");
                return m_log;
            }
        }

        #endregion properties
        /// <summary>
        /// When true, CheckIfLocalDeviceOrMPFIsRemoved still logs a detected removal but skips
        /// Host.FireRemovedEvent. CheckForRemovedJustNow does not read this flag.
        /// </summary>
        internal bool BypassProfileKickoutDetection;

        #region Cloud Upload Functions

        #region Cross Teir: Circle (Circle Tier) <--> Topics (Channel/Private Topic Tier)

        #region Member Manage
        /// <summary>
        /// Sets the join status of each listed master profile in the circle roster on one locked
        /// copy of the circle settings file, then uploads that copy. The result is the upload
        /// result, or false when the download fails or anything throws. An ID found in the roster
        /// keeps its creation time and gets a new modified time; an ID not found is appended as a
        /// new entry with both times set to now.
        /// </summary>
        public bool SCU_CircleMembersManage(GenericMemberManage txnData)
        {
            bool ret = false;
            try
            {
                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                SharedCircleSettingsContainer cloudSharedSettings;
                bool shouldRetry;
                // The true argument requests the locked download that the comment below relies on.
                // If it returns false, nothing is changed and the method returns false.
                if (sharedCircleSettings.DownloadCloudFile(true, out cloudSharedSettings, out shouldRetry))
                {

                    // here since we've taken a lock, CircleSettingsContainer should be up to date with Cloud circle settings
                    foreach (string memberID in txnData.MemberIds)
                    {
                        // The roster lookup ignores case, so a transaction ID "ABC" updates an
                        // entry stored as "abc" instead of adding a second one. If the roster
                        // already has duplicates, only the first match is updated.
                        MemberJoinStatusEntry txnMemberJoinStatusEntry = cloudSharedSettings.MemberRoster.Where(qry => qry.MJS_MasterProfileID.EqualsInsensitive(memberID)).FirstOrDefault();
                        if (txnMemberJoinStatusEntry != null)
                        {
                            txnMemberJoinStatusEntry.MJS_MemberJoinStatus = txnData.NewStatus;
                            txnMemberJoinStatusEntry.MJS_DateTimeModifiedUTC = G.TimeFix.UtcNow;
                        }
                        else
                        {
                            // member profile wasn't in roster, add it
                            var newEntry = new MemberJoinStatusEntry();
                            newEntry.MJS_DateTimeCreatedUTC = newEntry.MJS_DateTimeModifiedUTC = G.TimeFix.UtcNow;
                            newEntry.MJS_MasterProfileID = memberID;
                            newEntry.MJS_MemberJoinStatus = txnData.NewStatus;
                            cloudSharedSettings.MemberRoster.Add(newEntry);
                        }

                        // This runs for every ID whatever the new status, because
                        // RemoveMemberFromChannels itself ignores statuses other than
                        // Member_Removed. Example: NewStatus Member_Removed for ID "A" drops "A"
                        // from the member list of every channel in this copy, and that change goes
                        // up in the same upload as the roster change.
                        RemoveMemberFromChannels(txnData, cloudSharedSettings, memberID);
                    }

                    // The copy is uploaded even when MemberIds is empty or every ID only repeated
                    // its current status. The upload's result becomes the method's result.
                    ret = sharedCircleSettings.UploadSharedCloudFile(cloudSharedSettings);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }

            return ret;
        }
        #endregion Member Manage

        #region Permissions
        /// <summary>
        /// Stores sec in the circle-level ACL under sec.t_ContextID and replaces any entry already
        /// held for that context. If the cloud copy has no ACL, a new container is created first. A
        /// failed download returns ret as constructed, with no message. A failed upload sets a
        /// message, and an exception is logged with its text copied into ret.
        /// </summary>
        public dtoResult SCU_CircleSetPermissions(SecuritySettingsForContext sec)
        {
            dtoResult ret = new dtoResult();
            try
            {
                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                SharedCircleSettingsContainer cloudSharedSettings;
                bool shouldRetry;
                if (sharedCircleSettings.DownloadCloudFile(true, out cloudSharedSettings, out shouldRetry))
                {
                    // here since we've taken a lock, CircleSettingsContainer should be up to date with Cloud circle settings
                    if (cloudSharedSettings.SecurityACL == null)
                        cloudSharedSettings.SecurityACL = SecuritySettingsForContext.GetNewContainer();

                    cloudSharedSettings.SecurityACL[sec.t_ContextID] = sec;

                    ret.Result = sharedCircleSettings.UploadSharedCloudFile(cloudSharedSettings);
                    if (ret.Result == false)
                        ret.MessageText = "Unable to save circle permissions.";
                }
            }
            catch (Exception ex)
            {
                Logging.LogExceptionSetErrorMessage(log, ret, ex, "Unable to save circle permissions: {0}", ex.Message);
            }
            return ret;
        }
        #endregion Permissions

        #endregion Cross Teir: Circle (Circle Tier) <--> Topics (Channel/Private Topic Tier)

        #region Topics (Channel/Device Tier)
        /// <summary>
        /// Applies a batch of device key changes to the channels in the circle settings file under
        /// one lock. Each item names a topic, matched against the Channels keys without regard to
        /// case, and a device. MEMBER_ADD stores or overwrites the encrypted key for that device,
        /// and MEMBER_REMOVE deletes it. Items for unknown topics or with other actions are
        /// skipped.
        /// </summary>
        public bool SCU_ChannelDeviceKeysManage(List<DeviceKeysManage> txnDataList)
        {
            bool ret = false;
            try
            {
                log.InfoFormat("{0} about to ensure device keys are available.", MethodBase.GetCurrentMethod().Name);
                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                SharedCircleSettingsContainer cloudSharedSettings;
                bool shouldRetry;
                if (sharedCircleSettings.DownloadCloudFile(true, out cloudSharedSettings, out shouldRetry))
                {
                    bool foundChanged = false;

                    foreach (DeviceKeysManage txnData in txnDataList)
                    {
                        TopicPublicSettings topic = cloudSharedSettings.Channels.Where(qry => qry.Key.EqualsInsensitive(txnData.TopicID)).Select(qry => qry.Value).FirstOrDefault();
                        if (topic != null)
                        {
                            KeyValuePair<string, string> devKeyPair = topic.DeviceAESKeys.Where(qry2 => qry2.Key.EqualsInsensitive(txnData.DeviceID)).FirstOrDefault();
                            if (txnData.Action == MemberManageAction.MEMBER_ADD)
                            {
                                // Indexer assignment overwrites any key already stored for the
                                // same device ID, so repeating an add still counts as a change and
                                // causes an upload.
                                topic.DeviceAESKeys[txnData.DeviceID] = txnData.EncryptedDeviceKey;
                                foundChanged = true;
                            }
                            else if (txnData.Action == MemberManageAction.MEMBER_REMOVE)
                            {
                                // Remove returns false when the device had no key, so removing an
                                // absent device does not by itself trigger an upload. This lookup
                                // uses the DeviceAESKeys dictionary's own comparer, not the
                                // case-insensitive match used to find the topic.
                                bool bKeyRemoved = topic.DeviceAESKeys.Remove(txnData.DeviceID);
                                if (bKeyRemoved)
                                    foundChanged = true;
                            }
                        }
                    }

                    // Uploads only if at least one item changed a key. Otherwise the lock is
                    // released without writing, and the method returns false even though nothing
                    // failed.
                    if (foundChanged)
                        ret = sharedCircleSettings.UploadSharedCloudFile(cloudSharedSettings);
                    else
                        sharedCircleSettings.ReleaseLock();
                }
                else
                    log.InfoFormat("{0} failed to get cloudSharedSettings - offline perhaps?", MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }

            return ret;
        }
        #endregion Topics (Channel/Device Tier)

        #region Local Device/Profile (Device Profile Tier)

        /// <summary>
        /// Changes the name and/or platform of one device in the cloud copy of mpfSettings' master
        /// profile. A null displayName keeps the name, and PLATFORM_UNSPECIFIED keeps the platform.
        /// For example, displayName null with PLATFORM_ANDROID changes only the platform. The
        /// method returns true only after a successful upload. A missing device, a call with
        /// nothing to change, or a failed download returns false, and the first two of these
        /// release the lock.
        /// </summary>
        public bool SCU_UpdateDevice(MasterProfileSettings mpfSettings, string deviceID, string displayName, DevicePlatform platform)
        {
            bool ret = false;
            try
            {
                log.InfoFormat("{0} updating displayname for device {1} to {2} and platform to {3}", MethodBase.GetCurrentMethod().Name, deviceID, displayName, platform);

                var cloudPrefs = new SoLockCloudFile<MasterProfileSettings>(Host, CloudFileType.CFT_MASTER_PROFILE, mpfSettings.MasterProfileID);

                MasterProfileSettings cloudMPF;
                bool shouldRetry;
                if (cloudPrefs.DownloadCloudFile(true, out cloudMPF, out shouldRetry))
                {
                    // The device is matched on DeviceProfileID without regard to case, and only
                    // the first match is updated.
                    var device = cloudMPF.MasterProfileDeviceProfiles.Where(qry => qry.DeviceProfileID.EqualsInsensitive(deviceID)).FirstOrDefault();
                        
                    if (device == null)
                    {
                        // uh oh no entry for user
                        log.WarnFormat("{0} could not update the display name to {1}", MethodBase.GetCurrentMethod().Name, displayName);
                        cloudPrefs.ReleaseLock();
                    }
                    else
                    {
                        if (platform == DevicePlatform.PLATFORM_UNSPECIFIED && displayName == null)
                        {
                            log.WarnFormat("{0} there is nothing to update!!", MethodBase.GetCurrentMethod().Name);
                            cloudPrefs.ReleaseLock();
                        }
                        else
                        {
                            if (displayName != null) device.DeviceName = displayName;
                            if (platform != DevicePlatform.PLATFORM_UNSPECIFIED) device.Platform = platform;
                            if (cloudPrefs.UploadSharedCloudFile(cloudMPF))
                                ret = true;
                        }
                    }
                }
                else
                    log.WarnFormat("{0} could not get cloudfile: deviceID:{1} displayName cannot be updated", MethodBase.GetCurrentMethod().Name, deviceID);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return ret;
        }

        /// <summary>
        /// Replaces the notification settings stored under one context key in the master profile
        /// mpfID. ret.Result becomes true only after a successful upload. A failed download sets a
        /// message; a failed upload or an exception leaves Result false with no message set here.
        /// </summary>
        public dtoResult SCU_SetNotificationSettings(string mpfID, string context, NotificationSettingsForContext notifSettings)
        {
            dtoResult ret = new dtoResult();
            try
            {
                log.InfoFormat("{0} updating notif settings for MPF {1} to {2}", MethodBase.GetCurrentMethod().Name, mpfID, notifSettings);
                var cloudPrefs = new SoLockCloudFile<MasterProfileSettings>(Host, CloudFileType.CFT_MASTER_PROFILE, mpfID);

                MasterProfileSettings cloudMPF;
                bool shouldRetry;
                if (cloudPrefs.DownloadCloudFile(true, out cloudMPF, out shouldRetry))
                {
                    // A profile that has no dictionary yet gets one that ignores case, so context
                    // keys differing only in case land on the same entry.
                    if (cloudMPF.NotificationSettings == null) cloudMPF.NotificationSettings = new Dictionary<string, NotificationSettingsForContext>(StringComparer.CurrentCultureIgnoreCase);
                    cloudMPF.NotificationSettings[context] = notifSettings;
                    if (cloudPrefs.UploadSharedCloudFile(cloudMPF))
                    {
                        ret.Result = true;
                    }
                }
                else
                {
                    ret.MessageText = "Could not download settings";
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return ret;
        }

        /// <summary>
        /// Merges a batch of notification dismissals into the locked cloud dismissals file of
        /// master profile mpfID. Returns true only after a successful upload.
        /// </summary>
        public bool SCU_RecordDismissals(string mpfID, List<NotificationHubDismissalRecord> dismissals)
        {
            bool ret = false;
            try
            {
                log.InfoFormat("{0} for MPF {1}", MethodBase.GetCurrentMethod().Name, mpfID);
                var dismissalsFile = new SoLockCloudFile<NotificationHubSharedDb>(Host, CloudFileType.CFT_MPF_DISMISSALS, mpfID);

                NotificationHubSharedDb cloudDismissals;
                bool shouldRetry;
                // Continues on a successful locked download and also when shouldRetry is set. This
                // class reads that flag as the file not existing in the cloud yet (see
                // SharedCircleSettingsMissingInCloud). In that case the downloaded value can be
                // null, so an empty database and an entry dictionary that ignores case are built
                // below before merging.
                if (dismissalsFile.DownloadCloudFile(true, out cloudDismissals, out shouldRetry) || shouldRetry)
                {
                    if (cloudDismissals == null)
                        cloudDismissals = new NotificationHubSharedDb();
                    if (cloudDismissals.AllEntries == null)
                        cloudDismissals.AllEntries = new Dictionary<string, NotificationHubDismissalRecord>(StringComparer.CurrentCultureIgnoreCase);

                    foreach (NotificationHubDismissalRecord dismissal in dismissals)
                    {
                        // Records already in the file win. A dismissal whose notification ID is
                        // already present is skipped, so a second dismissal of the same
                        // notification neither overwrites nor changes the first. Each new record
                        // is marked as no longer needing an up-sync before it is stored, and this
                        // changes the caller's own objects because they are stored by reference.
                        if (!cloudDismissals.AllEntries.ContainsKey(dismissal.psnhubr_NotificationID))
                        {
                            dismissal.psnhubr_NeedsCloudUpSync = false;
                            cloudDismissals.AllEntries[dismissal.psnhubr_NotificationID] = dismissal;
                        }
                    }

                    if (dismissalsFile.UploadSharedCloudFile(cloudDismissals))
                    {
                        ret = true;
                    }
                }
                else
                {
                    log.InfoFormat("{0} could not d/l file w/lease. {1}", MethodBase.GetCurrentMethod().Name, mpfID);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return ret;
        }

        /// <summary>
        /// Builds one NotificationSettingsForPrincipal for each roster member that
        /// ProcessNotifRuleSingleRosterMember accepts, holding the circle mutex while it walks the
        /// in-memory roster. Errors for a single member are caught inside that helper, so the rest
        /// of the roster is still processed. An exception outside it returns whatever was built so
        /// far. The elapsed time is logged in both cases.
        /// </summary>
        public List<NotificationSettingsForPrincipal> GetCopyMPFNotifRulesForMPFWithActiveMobileDevices()
        {
            ElapsedTimer t = new ElapsedTimer(MethodBase.GetCurrentMethod().Name);
            List<NotificationSettingsForPrincipal> ret = new List<NotificationSettingsForPrincipal>();
            try
            {
                using (new PaMutex(MutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                {
                    foreach (MemberJoinStatusEntry member in this.CircleSettingsContainer.MemberRoster)
                    {
                        ProcessNotifRuleSingleRosterMember(ret, member);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => Host.AppID, false));
            }
            t.ElapsedMs("Done");
            return ret;
        }

        // send all MPFs rules, indiv down will use only ones they need
        private void ProcessNotifRuleSingleRosterMember(List<NotificationSettingsForPrincipal> ret, MemberJoinStatusEntry member)
        {
            try
            {
                // Only Member_Joined roster entries are used. The member's profile comes from
                // Host.PeerCache; a member with no cached profile, or one for whom HasMobileDevice
                // is false, produces no entry.
                if (member.MJS_MemberJoinStatus == MemberJoinStatus.Member_Joined) // not sure why invited, etc users would be in another device's memory, but just in case.
                {
                    var memberMPF = Host.PeerCache.GetMasterProfileByID(member.MJS_MasterProfileID);
                    if (memberMPF != null)
                    {
                        if (memberMPF.HasMobileDevice())
                        {
                            NotificationSettingsForPrincipal nsp = new NotificationSettingsForPrincipal();
                            nsp.PrincipalID = memberMPF.MasterProfileID;
                            // The device IDs kept are those whose own join status is Member_Joined
                            // and whose platform is PLATFORM_ANDROID or PLATFORM_PA7WIN.
                            nsp.DeviceIDs = memberMPF.MasterProfileDeviceProfiles.Where(
                                    qry => qry.DeviceJoinStatus == MemberJoinStatus.Member_Joined
                                    && (qry.Platform == DevicePlatform.PLATFORM_ANDROID || qry.Platform == DevicePlatform.PLATFORM_PA7WIN)
                                ).
                                Select(qry => qry.DeviceProfileID).ToList();
                            var rulesDict = memberMPF.NotificationSettings;
                            // A null or empty rule set is replaced by the default notification
                            // scope settings. The chosen dictionary is passed through DeepClone,
                            // and the result is stored instead of the profile's or the defaults'
                            // own reference.
                            if (rulesDict == null || NotificationSettingsForContext.IsEmptyRuleSet(rulesDict))
                            {
                                rulesDict = NotificationSettingsForContext.GetDefaultNotifScopeSettings();
                            }
                            nsp.NotificationSettings = (Dictionary<string, NotificationSettingsForContext>)ObjectExtensions.DeepClone(rulesDict);

                            ret.Add(nsp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => member, false));
            }
        }
        #endregion

        #region
        /// <summary>
        /// Checks whether this user's roster entry, this device's entry in the user's master
        /// profile, or both have been marked Member_Removed. If either has, it fires
        /// Host.FireRemovedEvent unless BypassProfileKickoutDetection is set. Each check runs only
        /// when its flag argument is true.
        /// </summary>
        public void CheckIfLocalDeviceOrMPFIsRemoved(bool checkMemberRoster, bool checkDeviceStatus)
        {
            bool bRemovedMe = false;
            try
            {
                EH.StdLogInfo(String.Format("{0} - circle:{1}  DPID:{2}", MethodBase.GetCurrentMethod().Name, Host.AppID, FendaDorConfig.DeviceProfileID), log, ReflectionHelper.PrintNameVal(() => checkDeviceStatus, false), ReflectionHelper.PrintNameVal(() => checkMemberRoster, false));

                if (checkMemberRoster)
                {
                    string myMPF = Host.GetMasterID();
                    // The current user's entry is found by a case-insensitive match on the master
                    // profile ID. Only an explicit Member_Removed counts, and a missing entry is
                    // only logged because it occurs while joining.
                    var memberRosterEntry = CircleSettingsContainer.MemberRoster.Where(qry => qry.MJS_MasterProfileID.EqualsInsensitive(myMPF)).FirstOrDefault();
                    if (memberRosterEntry != null)
                    {
                        if (memberRosterEntry.MJS_MemberJoinStatus == MemberJoinStatus.Member_Removed) bRemovedMe = true;
                    }
                    else
                    {
                        EH.StdLog("Did not find my MPF in MemberRoster - this can happen when joining a circle.", log, 60000, null, false, null, ReflectionHelper.PrintNameVal(() => myMPF, false));
                    }
                }

                if (checkDeviceStatus)
                {
                    var myDeviceID = FendaDorConfig.DeviceProfileID;
                    // This device's entry is read from the current user's master profile in the
                    // peer cache. As with the roster check, only Member_Removed counts, and
                    // absence is only logged.
                    var myDeviceEntry = Host.PeerCache.GetMasterProfileCurrentUser().MasterProfileDeviceProfiles.Where(qry => qry.DeviceProfileID.EqualsInsensitive(myDeviceID)).FirstOrDefault();
                    if (myDeviceEntry != null)
                    {
                        if (myDeviceEntry.DeviceJoinStatus == MemberJoinStatus.Member_Removed) bRemovedMe = true;
                    }
                    else
                    {
                        EH.StdLog("Did not find my device in myMPF - this can happen when joining a circle.", log, 40000, null, true, null, ReflectionHelper.PrintNameVal(() => myDeviceID, false));
                    }
                }

                // Either check on its own is enough to reach this point.
                if (bRemovedMe)
                {
                    log.InfoFormat("{0} is firing Host.FireRemovedEvent()", MethodBase.GetCurrentMethod().Name);
                    if (!BypassProfileKickoutDetection)
                        Host.FireRemovedEvent();
                }
            }
            catch (Exception ex)
            {
                log.InfoFormat("{0} - circle:{1}  DPID:{2}", MethodBase.GetCurrentMethod().Name, Host.AppID, FendaDorConfig.DeviceProfileID);
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => checkDeviceStatus, false), ReflectionHelper.PrintNameVal(() => checkMemberRoster, false));
            }
        }

        #endregion

        #region Task Queue

        /// <summary>
        /// Adds an invite to the circle's invite registry or revokes one already in it, working on
        /// a locked copy of the circle settings file. A revoke finds the invite by case-insensitive
        /// ID, marks it Completed, and records the revoking profile's ID and user name from
        /// Host.MasterProfile(). ret.Result becomes true only after a successful upload. Download
        /// failures, upload failures and exceptions set an error message through Logging.
        /// </summary>
        public void SCU_UpdateCloudInviteRegistry(dtoInvite invite, bool isRevoke, ref dtoResult ret)
        {
            ret.Result = false;
            try
            {
                log.InfoFormat("{0} about to update cloud with invite {1}", MethodBase.GetCurrentMethod().Name, invite.InviteID);
                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                SharedCircleSettingsContainer cloudSharedSettings;
                bool shouldRetry;
                if (sharedCircleSettings.DownloadCloudFile(true, out cloudSharedSettings, out shouldRetry))
                {
                    if (isRevoke)
                    {
                        var cloudInvite = cloudSharedSettings.InviteRegistry.Where(qry => qry.InviteID.EqualsInsensitive(invite.InviteID)).FirstOrDefault<dtoInvite>();
                        if (cloudInvite == null)
                        {
                            Logging.LogSetErrorMessage(log, ret, "Could not find pending invite to revoke. ID:{0}", invite.InviteID);
                        }
                        else
                        {
                            cloudInvite.Completed = true;
                            cloudInvite.RevokedByMasterProfileID = Host.MasterProfile().MasterProfileID;
                            cloudInvite.RevokedByUsername = Host.MasterProfile().MasterProfileUserName;
                        }
                    }
                    else
                    {
                        cloudSharedSettings.InviteRegistry.Add(invite);
                        // GroomOldInvites runs on the same locked copy as the add, so whatever it
                        // changes goes up in the same upload as the new invite.
                        cloudSharedSettings.GroomOldInvites();
                    }

                    if (sharedCircleSettings.UploadSharedCloudFile(cloudSharedSettings))
                        ret.Result = true;
                    else
                        Logging.LogSetErrorMessage(log, ret, "Could not contact peers to complete transaction. Are you online?");
                }
                else
                    Logging.LogSetErrorMessage(log, ret, "Could not contact peers to complete transaction. Are you online?");

            }
            catch (Exception ex)
            {
                Logging.LogSetErrorMessage(log, ret, "Could not update invite, please try again later.\r\n\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Tries to mark the invite completed in the cloud straight away. If
        /// SCU_MarkInviteCompleteCloudUpdate reports the invite was not handled, a
        /// QCUJT_MarkInviteCompleted job for this circle is queued, carrying the invite ID in
        /// Data1, so the update can be tried again later.
        /// </summary>
        public void MarkInviteCompleteVerifiedElseQueueJob(dtoInvite invite)
        {
            try
            {
                if (!SCU_MarkInviteCompleteCloudUpdate(invite))
                {
                    QueuedCloudUpdateJob.AddJob(new QueuedCloudUpdateJob(QueuedCloudUpdateJobType.QCUJT_MarkInviteCompleted, Host.AppID) { Data1 = invite.InviteID });
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => Host.AppID, false), ReflectionHelper.PrintNameVal(() => invite, false));
            }
        }

        /// <summary>
        /// Returns true ("handled") in two cases: the invite was found and the upload succeeded, or
        /// the invite is not in the registry at all, where a retry could not help. It returns false
        /// when the download or upload fails or an exception is thrown, and that false is what
        /// makes MarkInviteCompleteVerifiedElseQueueJob queue a retry job.
        /// </summary>
        internal bool SCU_MarkInviteCompleteCloudUpdate(dtoInvite invite)
        {
            bool wasHandled = false;
            try
            {
                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);
                SharedCircleSettingsContainer cloudSharedSettings;
                bool shouldRetry;
                if (sharedCircleSettings.DownloadCloudFile(true, out cloudSharedSettings, out shouldRetry))
                {  // here since we've taken a lock, CircleSettingsContainer should be up to date with Cloud circle settings
                    bool uploadBack = false;
                    var cloudInvite = cloudSharedSettings.InviteRegistry.Where(qry => qry.InviteID.EqualsInsensitive(invite.InviteID)).FirstOrDefault<dtoInvite>();
                    if (cloudInvite != null)
                    {
                        cloudInvite.Completed = true;
                        uploadBack = true;
                    }
                    else
                    {
                        log.ErrorFormat("{0} could not find invite: {1}", MethodBase.GetCurrentMethod().Name, invite);
                        wasHandled = true;   // there is no point in queueing a job in this instance.
                    }

                    if (uploadBack)
                    {
                        if (sharedCircleSettings.UploadSharedCloudFile(cloudSharedSettings))
                        {
                            log.InfoFormat("{0} success for inviteID:{1}", MethodBase.GetCurrentMethod().Name, invite.InviteID);
                            wasHandled = true;
                        }
                        else
                        {
                            log.WarnFormat("{0} unable to upload shared settings to mark invite complete. JobQueueCompletedInvites will be created for later processing {1}", MethodBase.GetCurrentMethod().Name, invite.InviteID);
                        }
                    }
                    else
                    {   // pending invite not found, must be handled
                        // Nothing was changed, so the lock is handed back without an upload.
                        sharedCircleSettings.ReleaseLock();
                    }
                }
                else
                {
                    log.WarnFormat("{0} unable to download shared settings to mark invite complete  JobQueueCompletedInvites will be created for later processing {1}", MethodBase.GetCurrentMethod().Name, invite.InviteID);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => invite, false));
            }
            return wasHandled;
        }

        #endregion Task Queue

        /// <summary>
        /// The historical profile ID wins over the one from the invite. If both are empty the
        /// method returns true without doing anything. When the download succeeds it returns the
        /// upload result, or true when no upload is needed.
        /// </summary>
        public bool SCU_AuthCompleteRecordDeviceInMasterProfile(string masterID_from_invite, string deviceProfileID, string historicalMPFID)
        {
            bool ret = false;
            try
            {
                // not sure why my own invite would be complete, but just in case
                if (historicalMPFID.IsNullEmpty() && masterID_from_invite.IsNullEmpty())
                {
                    ret = true;
                }
                else
                {
                    // The historical ID takes priority over the invite's ID. Example:
                    // historicalMPFID "H" with invite ID "I" resolves to "H", and an empty
                    // historical ID with invite ID "I" resolves to "I".
                    string masterIDResolved = String.Empty;
                    if (historicalMPFID.NotNullEmpty())
                        masterIDResolved = historicalMPFID;
                    else
                        masterIDResolved = masterID_from_invite;

                    EH.StdLogInfo(MethodBase.GetCurrentMethod().Name, log, ReflectionHelper.PrintNameVal(() => masterID_from_invite, false), ReflectionHelper.PrintNameVal(() => historicalMPFID, false), ReflectionHelper.PrintNameVal(() => masterIDResolved, false));

                    var cloudPrefs = new SoLockCloudFile<MasterProfileSettings>(Host, CloudFileType.CFT_MASTER_PROFILE, masterIDResolved);

                    MasterProfileSettings cloudMPF;
                    bool shouldRetry;
                    if (cloudPrefs.DownloadCloudFile(true, out cloudMPF, out shouldRetry))
                    {
                        bool needsUpload = false;
                        // Both sides are lower-cased, so the match ignores case. A null
                        // deviceProfileID would throw here, and the catch below then returns
                        // false.
                        var device = cloudMPF.MasterProfileDeviceProfiles.Where(qry => qry.DeviceProfileID.ToLower() == deviceProfileID.ToLower()).FirstOrDefault();
                        if (device == null)
                        {
                            // A device not yet in the profile is appended as joined, with an empty
                            // name and the given ID, which requires an upload.
                            cloudMPF.MasterProfileDeviceProfiles.Add(
                                new DeviceProfileInfo()
                                {
                                    DeviceName = String.Empty, // not used, can be gotten from PingACK from each device
                                    DeviceJoinStatus = MemberJoinStatus.Member_Joined,
                                    DeviceProfileID = deviceProfileID,
                                }
                            );
                            needsUpload = true;
                        }
                        else
                        {
                            // A device already joined needs no change: the lock is released below
                            // and true is returned. Any other status is switched to joined and
                            // uploaded.
                            if (device.DeviceJoinStatus == MemberJoinStatus.Member_Joined)
                            {
                                EH.StdLog("deviceProfileID already is joined in list! This is weird. Returning TRUE so RequestAuth will be completed", log, 60000, null, true, null, ReflectionHelper.PrintNameVal(() => Host, false), ReflectionHelper.PrintNameVal(() => masterIDResolved, false), ReflectionHelper.PrintNameVal(() => deviceProfileID, false));
                            }
                            else
                            {
                                device.DeviceJoinStatus = MemberJoinStatus.Member_Joined;
                                needsUpload = true;
                            }
                        }

                        if (needsUpload)
                        {
                            ret = cloudPrefs.UploadSharedCloudFile(cloudMPF);
                        }
                        else
                        {
                            cloudPrefs.ReleaseLock();
                            ret = true;
                        }
                    }
                    else
                    {
                        log.WarnFormat("{0} could not get cloudfile: {1} deviceProfileID cannot be added", MethodBase.GetCurrentMethod().Name, cloudPrefs.CloudFileName);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => deviceProfileID, false), ReflectionHelper.PrintNameVal(() => masterID_from_invite, false));
            }
            return ret;
        }

        /// <summary>
        /// Merges rather than replaces. The locked cloud copy of the profile receives settingsDTO's
        /// non-null properties and is uploaded, so properties left null in settingsDTO keep their
        /// cloud values. Returns true only on a successful upload.
        /// </summary>
        public bool SCU_UploadNewMasterProfile(MasterProfileSettings settingsDTO)
        {
            bool ret = false;
            try
            {
                var cloudPrefs = new SoLockCloudFile<MasterProfileSettings>(Host, CloudFileType.CFT_MASTER_PROFILE, settingsDTO.MasterProfileID);

                MasterProfileSettings cloudMPF;
                bool shouldRetry;

                if (cloudPrefs.DownloadCloudFile(true, out cloudMPF, out shouldRetry))
                {
                    ReflectionHelper.CopyNonNullProps(settingsDTO, cloudMPF);
                    if (cloudPrefs.UploadSharedCloudFile(cloudMPF))
                    {
                        ret = true;
                    }
                }
                else
                {
                    log.WarnFormat("{0} could not get cloudfile: MPF:{1} settings cannot be updated", MethodBase.GetCurrentMethod().Name, settingsDTO.MasterProfileID);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return ret;
        }

        /// <summary>
        /// Sets the join status of each listed device in the master profile that owns it. For each
        /// device ID, it finds the owning profile through Host.PeerCache, then locks, edits and
        /// uploads that profile's cloud file on its own. A device whose profile is not cached, or
        /// whose profile download fails, stops the loop and returns false. Example: for devices D1,
        /// D2 and D3, where D2's profile is not cached, D1's change is already uploaded, D3 is
        /// never touched, and the result is false.
        /// </summary>
        public bool SCU_MasterProfileDeviceManage(GenericMemberManage txnData)
        {
            bool ret = false;
            try
            {
                ret = true;
                foreach (string deviceId in txnData.MemberIds)
                {
                    MasterProfileSettings myMPF = Host.PeerCache.GetMasterProfileForDeviceID(deviceId);
                    if (myMPF == null)
                    {
                        log.WarnFormat("{0} could not get MPF for {1}", MethodBase.GetCurrentMethod().Name, deviceId);
                        ret = false;
                        break;
                    }

                    var lockCloud = new SoLockCloudFile<MasterProfileSettings>(Host, CloudFileType.CFT_MASTER_PROFILE, myMPF.MasterProfileID);

                    MasterProfileSettings cloudMPF;
                    bool shouldRetry;
                    if (lockCloud.DownloadCloudFile(true, out cloudMPF, out shouldRetry))
                    {
                        // Every entry for the device is collected, not only the first, so
                        // duplicate entries all receive the new status.
                        var strayDeviceEntries = cloudMPF.MasterProfileDeviceProfiles.Where(qry => qry.DeviceProfileID.EqualsInsensitive(deviceId)).ToList();
                        if (strayDeviceEntries.Count > 1)
                        {
                            // this can happen if remove gets processed before user has a chance to setup a device.
                            EH.StdLog("DeviceID found more than once in an MPF", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => lockCloud.CloudFileName, false), ReflectionHelper.PrintNameVal(() => deviceId, false));
                        }
                        foreach (var device in strayDeviceEntries)
                        {
                            device.DeviceJoinStatus = txnData.NewStatus;
                        }

                        // A failed upload sets the result to false but, unlike a missing profile
                        // or a failed download, lets the loop go on to the next device.
                        if (!lockCloud.UploadSharedCloudFile(cloudMPF))
                        {
                            ret = false;
                        }
                    }
                    else
                    {
                        log.WarnFormat("{0} could not get cloudfile: {1} MPF cannot be set to {2}", MethodBase.GetCurrentMethod().Name, lockCloud.CloudFileName, txnData.NewStatus);
                        ret = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return ret;
        }

        #region Channels

        #region Channel Public

        /// <summary>
        /// Adds a channel's public settings to the circle settings file, or merges them into an
        /// existing channel, and uploads the locked copy. An empty ID is rejected before any cloud
        /// call.
        /// </summary>
        public void SCU_ChannelAddUpdatePublicSettings(TopicPublicSettings txnChannelSettings)
        {
            try
            {
                if (txnChannelSettings.ID.IsNullEmpty())
                {
                    log.ErrorFormat("{0} - ID cannot be empty", MethodBase.GetCurrentMethod().Name);
                    return;
                }

                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                SharedCircleSettingsContainer cloudSharedSettings;
                bool shouldRetry;
                if (sharedCircleSettings.DownloadCloudFile(true, out cloudSharedSettings, out shouldRetry))
                {  // here since we've taken a lock, CircleSettingsContainer should be up to date with Cloud circle settings

                    // An existing channel is found by comparing lower-cased IDs, so an ID
                    // differing only in case updates the same channel.
                    var existingTopic = cloudSharedSettings.Channels.Values.Where(qry => qry.ID.ToLower() == txnChannelSettings.ID.ToLower()).FirstOrDefault();
                    if (existingTopic == null)
                    {
                        log.InfoFormat("{0} channel not found, adding {1} to Channnel", MethodBase.GetCurrentMethod().Name, txnChannelSettings.ID);
                        // A new channel is stored under its own ID, its local folder is ensured,
                        // and EncryptionCore.BuildAES builds a topic.aes file in the channel's
                        // folder. This all happens before the upload, so the folder and file exist
                        // locally whatever the upload's outcome.
                        cloudSharedSettings.Channels[txnChannelSettings.ID] = txnChannelSettings;
                        Host.EnsureChannelFolder(txnChannelSettings);
                        EncryptionCore.BuildAES(Path.Combine(Host.GetChannelOrCircleFolder(txnChannelSettings.ID), "topic.aes"));
                    }
                    else
                    {
                        log.InfoFormat("{0} channel found, updating channel {1} properties", MethodBase.GetCurrentMethod().Name, txnChannelSettings.ID);

                        // do NOT allow these to be updated via public channel settings
                        if (txnChannelSettings.MembersMasterProfileIDs != null)
                            EH.StdLog("DEV MISTAKE MembersMasterProfileIDs should be managed with add/remove methods", log, 70000, null, true);

                        // An existing channel is merged field by field rather than replaced, so
                        // properties the caller left null keep their cloud values.
                        ReflectionHelper.CopyNonNullProps(txnChannelSettings, existingTopic);
                    }

                    sharedCircleSettings.UploadSharedCloudFile(cloudSharedSettings);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        #endregion

        #region Channel Private

        /// <summary>
        /// Merges private channel settings into that channel's own settings file. A successful
        /// locked download is merged and uploaded. When shouldRetry is set, a default container for
        /// the channel ID is used instead. Any other download failure is logged, and nothing is
        /// written.
        /// </summary>
        public void SCU_ChannelAddUpdatePrivate(TopicPrivateSettings txnChannelSettings)
        {
            try
            {
                if (txnChannelSettings.ID.IsNullEmpty())
                {
                    log.ErrorFormat("{0} - ID cannot be empty", MethodBase.GetCurrentMethod().Name);
                    return;
                }
                if (txnChannelSettings.ID.IsNullEmpty())
                {
                    log.ErrorFormat("{0} - ID cannot be empty", MethodBase.GetCurrentMethod().Name);
                    return;
                }

                var sharedCircleSettings = new SoLockCloudFile<SharedTopicSettingsContainer>(Host, CloudFileType.CFT_CHANNEL_SETTINGS, txnChannelSettings.ID);

                SharedTopicSettingsContainer cloudSharedTopicSettings;
                bool shouldRetry;
                bool bCloudUpdateValid = false;
                if (sharedCircleSettings.DownloadCloudFile(true, out cloudSharedTopicSettings, out shouldRetry))
                {  // here since we've taken a lock, CircleSettingsContainer should be up to date with Cloud circle settings
                    bCloudUpdateValid = true;
                }
                else if (shouldRetry)
                {
                    // shouldRetry is read here as "the file is not in the cloud yet", so the
                    // caller's values are merged onto a fresh default container for this channel
                    // ID and uploaded.
                    cloudSharedTopicSettings = SharedTopicSettingsContainer.GetDefault(txnChannelSettings.ID);
                    bCloudUpdateValid = true;
                }
                else
                {
                    log.WarnFormat("{0} could not get or check cloud settings, cannot update channel {1}", MethodBase.GetCurrentMethod().Name, txnChannelSettings.ID);
                }

                if (bCloudUpdateValid)
                {
                    // do it this way instead of replacing object b/c fields like device keys could be getting updated by others
                    // also, the file loaded above could send "nulls" on fields that haven't been migrated
                    ReflectionHelper.CopyNonNullProps(txnChannelSettings, cloudSharedTopicSettings.PrivateSettings);
                    sharedCircleSettings.UploadSharedCloudFile(cloudSharedTopicSettings);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        #endregion Channel Private

        #endregion Channels

        #region Circle

        /// <summary>
        /// Detects from a single real-time message that this user or this device has just been
        /// removed, without waiting for the message log or a file sync. Messages that are not
        /// real-time, of any other type, or with a status other than Member_Removed never trigger
        /// it.
        /// </summary>
        internal void CheckForRemovedJustNow(MessageWithUserID msg)
        {
            bool bRemovedMe = false;
            try
            {
                if (msg.IsRealTimeMessage)
                {
                    GenericMemberManage txnData = null;
                    // quick test if what we're doing would have removed us, so we don't need to wait for other messages to be saved to log
                    if (msg.MsgType == (int)MessageTypes.CircleMembersManage || msg.MsgType == (int)MessageTypes.MasterProfileDeviceManage)
                    {
                        // Both message types carry a GenericMemberManage payload in
                        // AdditionalDataJson. A malformed payload throws and is logged by the
                        // catch below without firing the event.
                        txnData = JsonConvert.DeserializeObject<GenericMemberManage>(msg.AdditionalDataJson);
                        if (txnData.NewStatus == MemberJoinStatus.Member_Removed)
                        {
                            if (msg.MsgType == (int)MessageTypes.CircleMembersManage)
                            {
                                // For a circle member message, the IDs are compared with the
                                // current user's master profile ID. For a device message, they are
                                // compared with this device's profile ID.
                                if (txnData.MemberIds.Contains(Host.PeerCache.GetMasterProfileCurrentUser().MasterProfileID, true))
                                    bRemovedMe = true;
                            }
                            else if (msg.MsgType == (int)MessageTypes.MasterProfileDeviceManage)
                            {
                                if (txnData.MemberIds.Contains(FendaDorConfig.DeviceProfileID, true))
                                    bRemovedMe = true;
                            }
                        }
                    }
                }

                if (bRemovedMe)
                {
                    log.InfoFormat("{0} IMPORTANT: got message we are kicked out.\r\n{1}", MethodBase.GetCurrentMethod().Name, msg);
                    // Fires immediately, ahead of the file sync that HandleIncomingMessage starts
                    // for the same message types.
                    Host.FireRemovedEvent();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msg, false));
            }
        }

        /// <summary>
        /// For real-time CircleMembersManage and MasterProfileDeviceManage messages, it only asks
        /// the host to sync files soon, so the updated settings files arrive and reach
        /// LoadSettingsFromDisk. Other messages are ignored.
        /// </summary>
        internal void HandleIncomingMessage(MessageWithUserID msg)
        {
            try
            {
                if (msg.IsRealTimeMessage)
                {
                    if (msg.MsgType == (int)MessageTypes.CircleMembersManage || msg.MsgType == (int)MessageTypes.MasterProfileDeviceManage)
                    {
                        log.InfoFormat("{0} noticed a circle/MPF member manage RTM. Syncing to get updates.", MethodBase.GetCurrentMethod().Name);
                        Host.DoFileSyncSoon();
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msg, false));
            }
        }

        #region Cloud Upload Functions - ForCircle

        /// <summary>
        /// Replaces the circle's custom user profile schema as a whole on a locked copy of the
        /// circle settings file. ret.Result is the upload result, and a failed download leaves ret
        /// as constructed.
        /// </summary>
        public dtoResult SCU_CircleSetUserProfileCustomSchema(UserProfileCustomSchema schema)
        {
            dtoResult ret = new dtoResult();
            try
            {
                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                SharedCircleSettingsContainer cloudSharedSettings;
                bool shouldRetry;
                if (sharedCircleSettings.DownloadCloudFile(true, out cloudSharedSettings, out shouldRetry))
                {  // here since we've taken a lock, CircleSettingsContainer should be up to date with Cloud circle settings

                    cloudSharedSettings.CircleUserProfileCustomSchema = schema;

                    ret.Result = sharedCircleSettings.UploadSharedCloudFile(cloudSharedSettings);
                    if (ret.Result == false)
                        Logging.LogSetErrorMessage(log, ret, "Unable to save custom schema: {0}", ret.MessageText);
                }
            }
            catch (Exception ex)
            {
                // unlikely to be a cloud file read issue
                Logging.LogExceptionSetErrorMessage(log, ret, ex, "Unable to save custom schema: {0}", ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// A static helper used by SCU_CircleMembersManage on its downloaded copy; it changes only
        /// that copy and never the in-memory CircleSettingsContainer. It acts only when the new
        /// status is Member_Removed, removes every case-insensitive match from each channel's
        /// member list, and logs the count when at least one entry was removed. Exceptions are
        /// logged and swallowed, so the caller still goes on to upload.
        /// </summary>
        private static void RemoveMemberFromChannels(GenericMemberManage txnData, SharedCircleSettingsContainer cloudSharedSettings, string memberID)
        {
            try
            {
                if (txnData.NewStatus == MemberJoinStatus.Member_Removed)
                {
                    foreach (var chan in cloudSharedSettings.Channels.Values)
                    {
                        int removals = chan.MembersMasterProfileIDs.RemoveAll(qry => qry.EqualsInsensitive(memberID));
                        if (removals > 0) log.InfoFormat("{0} Removed {1} entry for channel {2}, member {3}", MethodBase.GetCurrentMethod().Name, removals, chan.ID, memberID);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => memberID, false));
            }
        }

        /// <summary>
        /// Creates or updates the circle's own settings in the circle settings file. For a new
        /// circle whose file is absent from the cloud, it builds full defaults, merges txnData and
        /// uploads. For a new or existing circle whose download succeeds, it merges txnData into
        /// CircleSettings and uploads. An existing circle whose download fails is only logged, and
        /// a new circle whose download fails without that flag does nothing.
        /// </summary>
        public void SCU_CircleAddUpdate(AppSettings txnData, bool newCircle)
        {
            try
            {
                SharedCircleSettingsContainer container = null;
                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                bool initializedFromFreshDefaultBecauseNotExisting;
                // The third out value is DownloadCloudFile's shouldRetry flag. It is named here
                // for the case this class reads it as: the file not existing in the cloud.
                var downloadOK = sharedCircleSettings.DownloadCloudFile(true, out container, out initializedFromFreshDefaultBecauseNotExisting);

                if (newCircle)
                {
                    if (initializedFromFreshDefaultBecauseNotExisting)
                    {
                        // this should be the only time to create the default shared settings file
                        container = GetDefaultSharedSettings(txnData.ID);
                        // The downloaded container is set aside and rebuilt by
                        // GetDefaultSharedSettings for this circle ID, so roster, ACL and default
                        // channel come from that method. Only then are txnData's non-null
                        // properties copied onto CircleSettings.
                        ReflectionHelper.CopyNonNullProps(txnData, container.CircleSettings);

                        sharedCircleSettings.UploadSharedCloudFile(container);
                    }

                    else if (downloadOK)
                    {
                        ReflectionHelper.CopyNonNullProps(txnData, container.CircleSettings);
                        log.InfoFormat("#509 {0} uploading new cloudSharedSettings\r\n\r\n{1}", MethodBase.GetCurrentMethod().Name, sharedCircleSettings.LocalFileFullPath);
                        sharedCircleSettings.UploadSharedCloudFile(container);
                    }
                }
                else
                {
                    if (downloadOK)
                    {
                        ReflectionHelper.CopyNonNullProps(txnData, container.CircleSettings);
                        sharedCircleSettings.UploadSharedCloudFile(container);
                        log.InfoFormat("#509 {0} uploaded new cloudSharedSettings\r\n\r\n{1}", MethodBase.GetCurrentMethod().Name, sharedCircleSettings.LocalFileFullPath);
                    }
                    else
                    {
                        log.ErrorFormat("{0} failed to download circle settings", MethodBase.GetCurrentMethod().Name);
                    }
                }

                // Every path that gets this far calls ReleaseLock, including those that have just
                // uploaded and the one whose download failed.
                sharedCircleSettings.ReleaseLock();
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Returns the cached master profiles of all Member_Joined roster entries. A joined member
        /// missing from the peer cache is logged at most once a minute and left out, so the list
        /// can be shorter than the joined roster. The roster is read without taking the circle
        /// mutex.
        /// </summary>
        public List<MasterProfileSettings> GetJoinedMembers()
        {
            List<MasterProfileSettings> ret = new List<MasterProfileSettings>();
            try
            {
                var allMembers = CircleSettingsContainer.MemberRoster.Where(qry => qry.MJS_MemberJoinStatus == MemberJoinStatus.Member_Joined).Select(qry => qry.MJS_MasterProfileID).ToList();
                foreach (var mem in allMembers)
                {
                    var memberMPF = Host.PeerCache.GetMasterProfileByID(mem);
                    if (memberMPF == null)
                    {
                        EH.LogOnce(log, 5, false, 60000, "INVESTIGATE cache failed to get MPF for MemberRoster Entry {0}", mem);
                    }
                    else
                    {
                        ret.Add(memberMPF);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => Host.AppID, false));
            }
            return ret;
        }

        #endregion Cloud Upload Functions  - ForCircle

        #endregion Circles

        #endregion Cloud Upload Functions

        public string MasterProfileMutex = "MasterProfileMutex-{0}";

        /// <summary>
        /// The fixed file name of the circle settings file. GetSharedSettingsFileName returns it
        /// for an empty channel ID, and LoadSettingsFromDisk recognises the circle file by
        /// comparing file names against it.
        /// </summary>
        public const string CIRCLE_SHARED_SETTINGS_FILENAME = "SYS.8888bead-1234-5678-9101-5e52e85bdc7d.SETG.CR";
        private static IPALog m_log;

        /// <summary>
        /// In-memory private settings for each channel, keyed by channel ID without regard to case.
        /// It is filled by LoadPrivateChannelSettings and LoadSettingsFromDisk, and the shown
        /// readers and writers hold the ChannelSettingsContainerMutexName mutex while using it.
        /// </summary>
        public Dictionary<string, SharedTopicSettingsContainer> ChannelSettingsContainer = new Dictionary<string, SharedTopicSettingsContainer>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Empty until Initialize sets it to "SharedSettings-" plus the circle's AppID. Code using
        /// it before then locks on an empty name.
        /// </summary>
        public string MutexName = String.Empty;
        FendaDorHost Host;
        /// <summary>
        /// Null until Initialize runs. LoadSettingsFromDisk replaces it as a whole object, so a
        /// reference taken earlier keeps pointing at the older settings.
        /// </summary>
        public SharedCircleSettingsContainer CircleSettingsContainer;

        #region Member Information

        /// <summary>
        /// Maps each message type to the public instance method tagged with MsgHandlerFor for it.
        /// GetMethodForCommand fills it once, on the first call that holds its mutex.
        /// </summary>
        Dictionary<MessageTypes, MethodAndAuthInfo> MethodInfos = new Dictionary<MessageTypes, MethodAndAuthInfo>();

        #endregion

        /// <summary>
        /// Only logs and stores the host. Initialize must be called before anything reads
        /// CircleSettingsContainer, ChannelSettingsContainer or MutexName.
        /// </summary>
        public SharedSettingManager(FendaDorHost host)
        {
            log.InfoFormat("{0} ctor firing for host {1}",
                MethodBase.GetCurrentMethod().Name,
                host.AppID);
            Host = host;
        }

        /// <summary>
        /// The order matters. The mutex name must exist before the settings load, and
        /// LoadPrivateChannelSettings walks CircleSettingsContainer.Channels, which
        /// InitSharedCircleSettings sets. Any exception is logged together with the computed path
        /// and leaves the remaining steps undone.
        /// </summary>
        internal void Initialize()
        {
            string fullPath = string.Empty;
            try
            {
                fullPath = PaConverters.GetLocalSysFilePathStatic(CIRCLE_SHARED_SETTINGS_FILENAME, Host);

                MutexName = GetCircleMutexName(Host.AppID);

                InitSharedCircleSettings(fullPath);

                LoadPrivateChannelSettings();
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => fullPath, false));
            }
        }

        /// <summary>
        /// Example: appID "abc" gives "SharedSettings-abc". The same name is produced by Initialize
        /// and by the static GetCircleSettingFromDisk, so both refer to the same circle.
        /// </summary>
        private static string GetCircleMutexName(string appID)
        {
            return String.Format("SharedSettings-{0}", appID);
        }

        /// <summary>
        /// Reads the circle settings file from an arbitrary circle folder without needing an
        /// instance and without taking any mutex. The value is whatever BaseDataFile.LoadFromDisk
        /// leaves in the variable, or null if an exception is thrown before that.
        /// </summary>
        public static SharedCircleSettingsContainer GetCircleSettingFromDisk(string appId, string appFolder)
        {
            SharedCircleSettingsContainer cloudSharedSettings = null;
            try
            {
                string mutexName = GetCircleMutexName(appId);
                string fullPath = PaConverters.GetLocalSysFilePathStatic(CIRCLE_SHARED_SETTINGS_FILENAME, appFolder);
                BaseDataFile.LoadFromDisk(fullPath, ref cloudSharedSettings);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => appFolder, false));
            }
            return cloudSharedSettings;
        }

        private void InitSharedCircleSettings(string fullPath)
        {
            // object of this Task.Factory is to get copy of circle shared settings file before we intitialize any topic caches - they rely on settings being in MPF and DPF - etc
            // this can't be done in Host.Initialize since host is still being created and we need to access host for certain methods that are used.
            var circleSettingsInitializer = Task.Factory.StartNew(delegate
            {
                SCU_HandleMissingSharedSettings(fullPath);
            });
            circleSettingsInitializer.Wait();

            // On a first-time setup, SCU_HandleMissingSharedSettings may already have set
            // CircleSettingsContainer. When the file it wrote loads here, the disk copy replaces
            // that value.
            SharedCircleSettingsContainer circleSettingsContainer = null;
            if (BaseDataFile.LoadFromDisk(fullPath, ref circleSettingsContainer))
            {
                CircleSettingsContainer = circleSettingsContainer;
                // Legacy fix-ups are applied only to settings read from disk, not to the empty
                // fallback below.
                CircleSettingsContainer.FixupLegacySettings();
            }
            else
            {
                CircleSettingsContainer = new SharedCircleSettingsContainer();
                CircleSettingsContainer.FormatRevision = 1; // so we don't rewrite
            }

            // Set on both branches, so later saves know which file the container belongs to.
            CircleSettingsContainer.PathOnDisk = fullPath;
        }

        /// <summary>
        /// Example: appId "abc" gives "ChannelSettingsContainerMutexName-abc". This is the lock
        /// guarding ChannelSettingsContainer for that circle.
        /// </summary>
        public static string ChannelSettingsContainerMutexName(string appId)
        {
            return String.Format("ChannelSettingsContainerMutexName-{0}", appId);
        }

        /// <summary>
        /// Fills ChannelSettingsContainer from the local settings file of every channel in the
        /// circle, including deleted channels and channels this user is not a member of. If a
        /// channel's file will not load, a default private settings container with that channel's
        /// ID is used, so every listed channel ends up with an entry.
        /// </summary>
        private void LoadPrivateChannelSettings()
        {
            try
            {
                foreach (var chan in GetPublicChannelInfoMemberOrNot())
                {
                    // SoLockCloudFile is used here only to work out the local path of the
                    // channel's settings file. No download is made and no lock is taken.
                    var sharedCircleSettings = new SoLockCloudFile<SharedTopicSettingsContainer>(Host, CloudFileType.CFT_CHANNEL_SETTINGS, chan.ID);
                    string sharedChannelSettingsPath = sharedCircleSettings.LocalFileFullPath;

                    SharedTopicSettingsContainer loadedSettings = null;
                    using (new PaMutex(ChannelSettingsContainerMutexName(Host.AppID), PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                    {

                        if (BaseDataFile.LoadFromDisk(sharedChannelSettingsPath, ref loadedSettings))
                        {
                            ChannelSettingsContainer[chan.ID] = loadedSettings;
                        }
                        else
                        {
                            log.WarnFormat("Missing private channel settings, this is unusual. {0}", chan.ID);
                            loadedSettings = new SharedTopicSettingsContainer()
                                                    {
                                                        PrivateSettings = TopicPrivateSettings.GetDefault(chan.ID),
                                                        TopicID = chan.ID
                                                    };
                            ChannelSettingsContainer[chan.ID] = loadedSettings;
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
        /// event receiver comes in a seperate thread, so need to have readers ready for the 
        /// potential reload, otherwise value could be null, for instance.
        /// </summary>
        /// <param name="fullPath"></param>
        internal void LoadSettingsFromDisk(string fullPath)
        {
            // Reloads one settings file after it changes on disk and picks the target by file
            // name. The circle file replaces CircleSettingsContainer, a channel file replaces that
            // channel's entry, and any other file is skipped with a warning. The circle mutex is
            // held throughout, and the channel mutex is taken inside it, so the lock order is
            // circle first, then channel.
            try
            {
                using (new PaMutex(MutexName))
                {
                    // The circle file must match the fixed name exactly, ignoring case and
                    // surrounding whitespace. This test runs before the looser channel test below.
                    if (System.IO.Path.GetFileName(fullPath).EqualsInsensitiveTrim(CIRCLE_SHARED_SETTINGS_FILENAME))
                    {
                        log.InfoFormat("{0} for {1}",
                            MethodBase.GetCurrentMethod().Name,
                            fullPath);

                        SharedCircleSettingsContainer loadedSettings = null;
                        BaseDataFile.LoadFromDisk(fullPath, ref loadedSettings);

                        // A file that fails to deserialize leaves the current container in place,
                        // so readers keep the previous settings instead of seeing null.
                        if (loadedSettings != null)
                        {
                            CircleSettingsContainer = loadedSettings;
                            CircleSettingsContainer.PathOnDisk = fullPath;
                            log.InfoFormat("Circle settings updated from disk for circle {0}", Host.AppID);
                        }
                        else
                        {
                            log.ErrorFormat("{0} could not deserialize.  {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, fullPath);
                        }
                    }
                    else if (System.IO.Path.GetFileName(fullPath).ContainsInsensitive("SYS.8888bead-1234-5678-9101-5e52e85bdc7d.SETG.CH"))
                    {
                        // Any file whose name contains the channel settings prefix (the same
                        // prefix GetSharedSettingsFileName puts before ".CH.") is treated as a
                        // channel file. The channel ID is recovered from the path.
                        SharedTopicSettingsContainer loadedSettings = null;
                        BaseDataFile.LoadFromDisk(fullPath, ref loadedSettings);

                        if (loadedSettings != null)
                        {
                            var chanID = PaConverters.GetTopicIdFromSysPathWhereFilenameOnlyHasTopic(fullPath);
                            using (new PaMutex(ChannelSettingsContainerMutexName(Host.AppID), PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                            {
                                ChannelSettingsContainer[chanID] = loadedSettings;
                            }
                            log.InfoFormat("Channel settings updated from disk for circle {0} channel {1}", Host.AppID, chanID);
                        }
                        else
                        {
                            log.ErrorFormat("{0} could not deserialize.  {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, fullPath);
                        }


                    }
                    else
                    {
                        log.WarnFormat("{0} skipping file {1} as it did not match circle or channel format", System.Reflection.MethodBase.GetCurrentMethod().Name, fullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Runs only when the local circle settings file is absent. If the cloud copy exists or
        /// cannot be checked, it downloads the file without a lock. If the cloud copy is known to
        /// be missing, it creates the circle's first settings file and first channel file locally,
        /// saves both, and uploads both.
        /// </summary>
        private void SCU_HandleMissingSharedSettings(string circleSharedSettingsPath)
        {
            try
            {
                if (!File.Exists(circleSharedSettingsPath))
                {
                    // this could be a device 2-n in a system, or this could be re-install of pa
                    if (!SharedCircleSettingsMissingInCloud())
                    {
                        // get current settings from cloud, which is the "true" master
                        var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                        SharedCircleSettingsContainer cloudSharedSettings;
                        bool shouldRetry = true;
                        // The download uses false for no lock and passes true as the fourth
                        // argument, and its result is not checked. If no local file appears,
                        // InitSharedCircleSettings falls back to an empty container.
                        sharedCircleSettings.DownloadCloudFile(false, out cloudSharedSettings, out shouldRetry, true);
                    }
                    else
                    {
                        // this is first time access, cloud files do not exist, so setup defaults:
                        // first setup shared settings for circle
                        CircleSettingsContainer = GetDefaultSharedSettings(Host.AppID);
                        CircleSettingsContainer.PathOnDisk = circleSharedSettingsPath;
                        using (new PaMutex(MutexName))
                        {
                            CircleSettingsContainer.SaveToDisk(MutexName);
                        }

                        // now create the mandatory first channel (Topic)
                        SharedTopicSettingsContainer topicSettingsCont = new SharedTopicSettingsContainer();
                        // This is the fixed ID of the first channel. SCU_ChannelMembersManage
                        // refuses to change members for this ID, and IsCurrentMemberOfTopic treats
                        // every user as a member of it.
                        topicSettingsCont.TopicID = "87654321-a314-4202-b959-c981a6bc3c24";
                        topicSettingsCont.FormatRevision = SharedTopicSettingsContainer.FORMAT_CURRENT_VERSION;
                        topicSettingsCont.PrivateSettings.Name = PaConstants.Client.GENERAL_CHANNEL_NAME;
                        topicSettingsCont.PrivateSettings.Description = PaConstants.Client.GENERAL_CHANNEL_DESC;
                        topicSettingsCont.PrivateSettings.TopicCreateDateUtc = G.TimeFix.UtcNow;
                        topicSettingsCont.PathOnDisk = PaConverters.GetTopicSharedSettingsFilePath(topicSettingsCont.TopicID, Host);
                        using (new PaMutex(MutexName))
                        {
                            topicSettingsCont.SaveToDisk(MutexName);
                        }

                        // upload the first files
                        foreach (var srcFile in new string[] { circleSharedSettingsPath, topicSettingsCont.PathOnDisk })
                        {
                            string tempUploadFileName = String.Empty;
                            tempUploadFileName = Host.GetCircleInternalTempFileName();    // P2PVHD cannot start with circle or merge cache incorrectly thinks this is a tier-1 service file

                            string atRestFileName = Path.GetFileName(srcFile);

                            if (Paths.SafeCopy(srcFile, tempUploadFileName))
                            {
                                log.InfoFormat("Uploading settings to cloud at {0}", atRestFileName);
                                if (Host.CloudFS.UploadFile(tempUploadFileName, atRestFileName).Result)
                                {
                                    log.InfoFormat("{0} upload default channel settings complete.", atRestFileName);
                                }
                                else
                                {
                                    log.InfoFormat("{0} failed uploading default {1}", MethodBase.GetCurrentMethod().Name, atRestFileName);
                                }

                                Paths.SafeDelete(tempUploadFileName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => circleSharedSettingsPath, false));
            }
        }


        /// <summary>
        /// Builds a complete circle settings container for a new circle. It gets default
        /// CircleSettings with the given ID and creation time, one channel from
        /// Host.CreateDefaultTopic keyed by that channel's ID, an ACL whose circle entry is the
        /// default ACL for the current user, and a roster holding only the current user as joined.
        /// </summary>
        internal SharedCircleSettingsContainer GetDefaultSharedSettings(string circleID)
        {
            SharedCircleSettingsContainer ret = new SharedCircleSettingsContainer()
            {
                CircleSettings = new AppSettings(),
            };

            ret.CircleSettings.SetupDefaults();
            ret.CircleSettings.ID = circleID;

            ret.Channels = new Dictionary<string, TopicPublicSettings>(StringComparer.CurrentCultureIgnoreCase);
            var testChannel = Host.CreateDefaultTopic();
            ret.Channels[testChannel.ID] = testChannel;
            ret.CircleSettings.DateCreatedUTC = G.TimeFix.UtcNow;

            ret.SecurityACL = SecuritySettingsForContext.GetNewContainer();
            ret.SecurityACL[circleID] = SecuritySettingsForContext.GetDefaultACL(Host.PeerCache.GetMasterProfileCurrentUser().MasterProfileID);

            var roster = new MemberJoinStatusEntry();
            roster.MJS_MasterProfileID = Host.GetMasterID();
            roster.MJS_MemberJoinStatus = MemberJoinStatus.Member_Joined;
            roster.MJS_DateTimeCreatedUTC = roster.MJS_DateTimeModifiedUTC = G.TimeFix.UtcNow;
            ret.MemberRoster.Add(roster);

            return ret;
        }

        /// <summary>
        /// Returns true only when the download reports shouldRetry, which this class reads as the
        /// file not existing in the cloud. Examples: a successful download without shouldRetry
        /// gives false; a failed download without shouldRetry, as when offline, also gives false,
        /// so the caller will try to download instead of creating defaults; an exception gives
        /// false.
        /// </summary>
        private bool SharedCircleSettingsMissingInCloud()
        {
            string str = String.Empty;
            string strValue = String.Empty;
            bool ret = false;
            try
            {
                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                SharedCircleSettingsContainer cloudSharedSettings;
                bool shouldRetry;
                bool bdownload = sharedCircleSettings.DownloadCloudFile(false, out cloudSharedSettings, out shouldRetry);

                if (bdownload && shouldRetry == false)
                {
                    log.InfoFormat("The shared settings file exists. Not doing first time upload. {0}", strValue);
                }

                if (shouldRetry == true)
                {
                    log.WarnFormat("SharedSettings is not available {0}", str);
                    ret = true;
                }
                else if (bdownload == false)
                {
                    // we should know why, but keep going
                    log.InfoFormat("{0} cannot verify if shared setings are missing in cloud, possibly we are offline", MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return ret;
        }

        /// <summary>
        /// Deterministic function for the shared settings file name from a channel ID
        /// since the channel ID is part of the file name, its already encrypted and naming is obfuscated
        /// </summary>
        /// <param name="chanID">the channel's ID</param>
        /// <returns></returns>
        public static string GetSharedSettingsFileName(string chanID)
        {
            // Example: an empty chanID gives the circle file name, and "xyz" gives the channel
            // prefix followed by ".CH.xyz". A null chanID throws, because Length is read directly.
            string sharedSettingsFile = string.Empty;

            if (chanID.Length == 0)
            {
                sharedSettingsFile = CIRCLE_SHARED_SETTINGS_FILENAME;
            }
            else
            {
                sharedSettingsFile = String.Format("{0}.CH.{1}", "SYS.8888bead-1234-5678-9101-5e52e85bdc7d.SETG", chanID);     //must be safe for file name
            }

            return sharedSettingsFile;
        }

        /// <summary>
        /// Returns the lower-cased base revision IDs of file details marked Deleted, for the circle
        /// when channelID is empty or for that channel otherwise. For example, a deleted detail
        /// with ID "AbC" yields "abc". Details with a null ID are left out, and an unknown channel
        /// gives an empty set and a warning.
        /// </summary>
        public HashSet<string> GetDeletedFmapBaseIDs(string channelID)
        {
            List<SharedFileDetails> details = new List<SharedFileDetails>();
            if (channelID.Length == 0)
            {
                details = CircleSettingsContainer.FileDetails.Values.ToList();
            }
            else
            {
                using (new PaMutex(ChannelSettingsContainerMutexName(Host.AppID), PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                {
                    if (ChannelSettingsContainer.ContainsKey(channelID))
                    {
                        details = ChannelSettingsContainer[channelID].FileDetails.Values.ToList();
                    }
                    else
                    {
                        log.WarnFormat("Could not get shared channel settings for {0}", channelID);
                    }
                }
            }
            return new HashSet<string>(details.Where(qry => qry.Deleted == true && qry.FmapBaseRevisionID != null).Select(qry => qry.FmapBaseRevisionID.ToLower()).ToList());
        }

        /// <summary>
        /// Returns a new list but the same channel objects, and includes deleted channels.
        /// GetTopicsForTopicType copies each one before reading it outside the mutex.
        /// </summary>
        public List<TopicPublicSettings> GetPublicChannelInfoMemberOrNot()
        {
            return CircleSettingsContainer.Channels.Values.Select(qry => qry).ToList();
        }

        /// <summary>
        /// Deep-clones the circle's groups while holding the circle mutex. An exception returns an
        /// empty dictionary.
        /// </summary>
        public Dictionary<string, PaGroupInfo> GetCirclePaGroupCopy()
        {
            Dictionary<string, PaGroupInfo> circleGroups = new Dictionary<string, PaGroupInfo>();
            try
            {
                using (new PaMutex(MutexName))
                {
                    circleGroups = (Dictionary<string, PaGroupInfo>)ObjectExtensions.DeepClone(CircleSettingsContainer.CirclePaGroups);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return circleGroups;
        }

        /// <summary>
        /// Returns the stored schema object itself, not a copy, when one exists. Otherwise it
        /// returns a new empty schema that is not stored.
        /// </summary>
        public UserProfileCustomSchema GetCircleUserProfileCustomSchema()
        {
            UserProfileCustomSchema ret = new UserProfileCustomSchema();
            try
            {
                using (new PaMutex(MutexName))
                {
                    if (CircleSettingsContainer.CircleUserProfileCustomSchema != null)
                        ret = CircleSettingsContainer.CircleUserProfileCustomSchema;
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return ret;
        }

        /// <summary>
        /// Returns a deep copy of the circle ACL when channelId is empty, or of that channel's
        /// private ACL otherwise. Null is returned when the ACL, the channel's private settings or
        /// the channel entry is missing, and also on an exception. The circle mutex is held even
        /// for the channel lookup.
        /// </summary>
        public Dictionary<string, SecuritySettingsForContext> GetSecuritySettingsCopy(string hostId, string channelId)
        {
            Dictionary<string, SecuritySettingsForContext> ret = null;
            try
            {
                using (new PaMutex(MutexName))
                {
                    if (channelId.IsNullEmpty())
                    {
                        if (CircleSettingsContainer.SecurityACL == null)
                            ret = null;
                        else
                            ret = (Dictionary<string, SecuritySettingsForContext>)ObjectExtensions.DeepClone(CircleSettingsContainer.SecurityACL);
                    }
                    else
                    {
                        SharedTopicSettingsContainer val = null;
                        if (ChannelSettingsContainer.TryGetValue(channelId, out val)
                            && val.PrivateSettings != null
                            && val.PrivateSettings.SecurityACL != null)
                        {
                            ret = (Dictionary<string, SecuritySettingsForContext>)ObjectExtensions.DeepClone(val.PrivateSettings.SecurityACL);
                        }
                        else
                        {
                            ret = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return ret;
        }

        /// <summary>
        /// Finds the handler method for a message type by reflection, building the MethodInfos
        /// cache on the first call. Work happens only when the named mutex is owned. If it is not
        /// owned, or the type has no tagged method, the result has Success false and no method.
        /// </summary>
        internal MethodAndAuthInfo GetMethodForCommand(MessageTypes msgType)
        {
            MethodAndAuthInfo ret = new MethodAndAuthInfo();
            ret.Success = false;

            try
            {
                using (PaMutex mutex = new PaMutex(System.Reflection.MethodBase.GetCurrentMethod().Name))
                {
                    if (mutex.OwnsMutex == true)
                    {
                        if (MethodInfos.Count == 0)
                        {
                            // Scans this class's public instance methods and keys each one by the
                            // MsgTypeConstant of its first MsgHandlerFor attribute. If two methods
                            // use the same constant, the one scanned later overwrites the earlier.
                            foreach (System.Reflection.MethodInfo mthdInfo in typeof(SharedSettingManager).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                            {
                                MsgHandlerForAttribute[] attribute = (MsgHandlerForAttribute[])mthdInfo.GetCustomAttributes(typeof(MsgHandlerForAttribute), false);
                                if (attribute.Count() > 0)
                                {
                                    MsgHandlerForAttribute atr = attribute[0];
                                    MethodInfos[atr.MsgTypeConstant] = new MethodAndAuthInfo();
                                    MethodInfos[atr.MsgTypeConstant].Method_Info = mthdInfo;
                                }
                            }
                        }

                        if (MethodInfos.ContainsKey(msgType))
                        {
                            // The cached entry itself is returned, and Success is set to true on
                            // that stored object.
                            ret = MethodInfos[msgType];
                            ret.Success = true;
                        }
                        else
                        {
                            EH.StdLog("Could not find method for msgType. Check there is a method decorated with MsgHandlerFor", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => msgType, false));
                        }
                    }
                    else
                    {
                        EH.StdLog("Threading contention building method cache", log, 70000, null, true);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msgType, false));
            }
            return ret;
        }

        #region File Details

        /// <summary>
        /// Creates or updates the file details record for one file in a channel's settings file,
        /// under the lock. It requires both a base revision ID and a channel ID, because
        /// circle-level details are not written here. The caller's non-null properties are merged
        /// in, and the record's revision number and modified time are bumped on every successful
        /// download, whether the record is new or existing.
        /// </summary>
        public void SCU_AddUpdateSharedFileDetails(string channelID, SharedFileDetails propsToCopy)
        {
            try
            {
                string fmapBaseRevisionID = propsToCopy.FmapBaseRevisionID;
                if (fmapBaseRevisionID.IsNullEmpty())
                {
                    EH.StdLog("FMAP ID cannot be empty", log, 70000, null, true);
                    return;
                }

                if (channelID.IsNullEmpty())
                {
                    EH.StdLog("DEV MISTAKE file details does not support circle level", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => Host.AppID, false), ReflectionHelper.PrintNameVal(() => channelID, false));
                    return;
                }

                var sharedTopicSettings = new SoLockCloudFile<SharedTopicSettingsContainer>(Host, CloudFileType.CFT_CHANNEL_SETTINGS, channelID);

                SharedTopicSettingsContainer cloudSharedTopicSettings;
                bool shouldRetry;

                if (sharedTopicSettings.DownloadCloudFile(true, out cloudSharedTopicSettings, out shouldRetry))
                {
                    // Records are matched by comparing lower-cased IDs. A new record is keyed by
                    // the ID exactly as the caller gave it.
                    var cfd = cloudSharedTopicSettings.FileDetails.Values.Where(qry => qry.FmapBaseRevisionID.ToLower() == fmapBaseRevisionID.ToLower()).FirstOrDefault();
                    if (cfd == null)
                    {
                        log.InfoFormat("Creating new File Details record for {0}", fmapBaseRevisionID);
                        SharedFileDetails fd = new SharedFileDetails();
                        fd.FmapBaseRevisionID = fmapBaseRevisionID;
                        ReflectionHelper.CopyNonNullProps(propsToCopy, fd);
                        UpdateSharedDetailsModifiedFields(fd);
                        cloudSharedTopicSettings.FileDetails[fmapBaseRevisionID] = fd;
                    }
                    else
                    {
                        ReflectionHelper.CopyNonNullProps(propsToCopy, cfd);
                        UpdateSharedDetailsModifiedFields(cfd);
                    }

                    sharedTopicSettings.UploadSharedCloudFile(cloudSharedTopicSettings);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Example: RevisionNumber 3 becomes 4, and the modified time becomes the current UTC time.
        /// </summary>
        private void UpdateSharedDetailsModifiedFields(SharedFileDetails sfd)
        {
            sfd.RevisionNumber = sfd.RevisionNumber + 1;
            sfd.DetailsLastModifiedUTC = DateTime.UtcNow;
        }

        /// <summary>
        /// Copies description and keywords from the cached details into ret, leaving any field
        /// whose source is null untouched. Example: keywords "a" and "b" become "a,b".
        /// </summary>
        internal void GetSharedFileMetadata(string channelID, string baseRevisionID, ref FileMetadata ret)
        {
            var fd = GetSharedFileDetails(channelID, baseRevisionID);
            if (fd != null)
            {
                if (fd.Description != null)
                    ret.Description = fd.Description;

                if (fd.Keywords != null)
                    ret.Keywords = string.Join(",", fd.Keywords);
            }
        }

        /// <summary>
        /// Returns a deep copy of the circle's or a channel's file details. A missing container or
        /// channel gives an empty dictionary that ignores case.
        /// </summary>
        internal Dictionary<string, SharedFileDetails> GetCopySharedFileDetails(string channelID)
        {
            Dictionary<string, SharedFileDetails> fileDetails = new Dictionary<string, SharedFileDetails>(StringComparer.CurrentCultureIgnoreCase);
            if (channelID.Length == 0)
            {
                if (CircleSettingsContainer.FileDetails != null)
                {
                    fileDetails = (Dictionary<string, SharedFileDetails>)ObjectExtensions.DeepClone(CircleSettingsContainer.FileDetails);
                }
            }
            else
            {
                using (new PaMutex(ChannelSettingsContainerMutexName(Host.AppID), PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                {
                    if (ChannelSettingsContainer.ContainsKey(channelID))
                    {
                        if (ChannelSettingsContainer[channelID].FileDetails != null)
                            fileDetails = (Dictionary<string, SharedFileDetails>)ObjectExtensions.DeepClone(ChannelSettingsContainer[channelID].FileDetails);
                    }
                }
            }
            return fileDetails;
        }

        /// <summary>
        /// Returns the live cached record, not a copy, so changes to it affect the in-memory
        /// settings. The channel lookup uses the dictionary's key lookup, unlike the lower-cased
        /// comparison used by the cloud methods.
        /// </summary>
        internal SharedFileDetails GetSharedFileDetails(string channelID, string baseRevisionID)
        {
            SharedFileDetails ret = null;
            if (channelID.Length == 0)
            {
                if (CircleSettingsContainer.FileDetails.ContainsKey(baseRevisionID))
                {
                    ret = CircleSettingsContainer.FileDetails[baseRevisionID];
                }
            }
            else
            {
                using (new PaMutex(ChannelSettingsContainerMutexName(Host.AppID), PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                {
                    if (ChannelSettingsContainer.ContainsKey(channelID) == true)
                    {
                        var channelSettings = ChannelSettingsContainer[channelID];
                        if (channelSettings.FileDetails.ContainsKey(baseRevisionID))
                        {
                            ret = channelSettings.FileDetails[baseRevisionID];
                        }
                    }
                    else
                    {
                        log.WarnFormat("{0} ChannelSettingsContainer did not have entry for {1}",
                                MethodBase.GetCurrentMethod().Name,
                                baseRevisionID);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads a channel's settings straight from the cloud without a lock, holding the circle
        /// mutex. It returns true whenever the download succeeded, even if the file has no record,
        /// in which case sfd stays null. This lets callers tell "no record" apart from "could not
        /// ask".
        /// </summary>
        internal bool SCU_GetSharedFileDetailsVerifiedCloudCall(string channelID, string baseRevisionID, out SharedFileDetails sfd)
        {
            bool cloudCallCompleted = false;
            sfd = null;
            using (new PaMutex(MutexName))
            {
                var sharedTopicSettings = new SoLockCloudFile<SharedTopicSettingsContainer>(Host, CloudFileType.CFT_CHANNEL_SETTINGS, channelID);

                SharedTopicSettingsContainer cloudSharedTopicSettings;
                bool shouldRetry;

                if (sharedTopicSettings.DownloadCloudFile(false, out cloudSharedTopicSettings, out shouldRetry))
                {
                    var file = cloudSharedTopicSettings.FileDetails.Values.Where(qry => qry.FmapBaseRevisionID.ToLower() == baseRevisionID.ToLower()).FirstOrDefault();
                    if (file != null)
                    {
                        sfd = file;
                    }
                    cloudCallCompleted = true;
                }
            }
            return cloudCallCompleted;
        }

        /// <summary>
        /// Clears a file's lock and details in the channel settings file, but only if this device
        /// holds the lock. A missing record or a lock held by another device sets an error,
        /// releases the lock and returns. Otherwise, the blank values are merged onto the record
        /// and uploaded, and ret.Result is true on success.
        /// </summary>
        public dtoResult SCU_RevertFileVerifiedCloudCall(FileRecord fileRec)
        {
            dtoResult ret = new dtoResult();
            try
            {
                log.InfoFormat("{0} is reverting file '{1}'  fmapid:{2}", System.Reflection.MethodBase.GetCurrentMethod().Name, fileRec?.FileName, fileRec?.FmapID);
                string fmapBaseRevisionID = fileRec.GetBaseRevisionID();
                if (fmapBaseRevisionID.IsNullEmpty())
                {
                    Logging.LogSetErrorMessage(log, ret, "The file had no base revision ID, cannot be reverted.");
                    return ret;
                }

                SoLockCloudFile<SharedTopicSettingsContainer> sharedTopicSettings = new SoLockCloudFile<SharedTopicSettingsContainer>(Host, CloudFileType.CFT_CHANNEL_SETTINGS, fileRec.TopicID);

                SharedTopicSettingsContainer cloudSharedTopicSettings;
                bool shouldRetry;

                if (sharedTopicSettings.DownloadCloudFile(true, out cloudSharedTopicSettings, out shouldRetry))
                {
                    // Matched by lower-cased base revision ID, and only the first match is used.
                    var fileDetails = cloudSharedTopicSettings.FileDetails.Values.Where(qry => qry.FmapBaseRevisionID.ToLower() == fmapBaseRevisionID.ToLower()).FirstOrDefault();
                    if (fileDetails == null)
                    {
                        Logging.LogSetErrorMessage(log, ret, "Unable to find lock information for the file. File details: '{0}'", fmapBaseRevisionID);
                        sharedTopicSettings.ReleaseLock();
                        return ret;
                    }
                    else if (fileDetails.LockedByDeviceProfileID.EqualsInsensitive(FendaDorConfig.DeviceProfileID) == false)
                    {
                        Logging.LogSetErrorMessage(log, ret, "The file is not locked by the current user. Lock details: '{0}'", fileDetails.LockedByDeviceProfileID);
                        sharedTopicSettings.ReleaseLock();
                        return ret;
                    }

                    // binary encoding cannot delete scalar properties, so setting to blank
                    var newVals = SharedFileDetails.GetBlank();
                    // CopyNonNullProps copies non-null values, so the lock holder is set to an
                    // empty string rather than null to make the copy clear it.
                    newVals.LockedByDeviceProfileID = string.Empty;
                    ReflectionHelper.CopyNonNullProps(newVals, fileDetails);

                    if (sharedTopicSettings.UploadSharedCloudFile(cloudSharedTopicSettings))
                        ret.Result = true;
                    else
                        Logging.LogSetErrorMessage(log, ret, "Could not contact peers to complete transaction. Are you online?");
                }
                else
                    Logging.LogSetErrorMessage(log, ret, "Could not contact peers to complete transaction. Are you online?");
            }
            catch (Exception ex)
            {
                Logging.LogSetErrorMessage(log, ret, "Could not obtain lock for file editing.\r\n\r\n" + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Checks a file in (true) or out (false) by writing the lock holder in the channel
        /// settings file under the lock. A missing record is created as not deleted. ret.Result is
        /// true only after a successful upload.
        /// </summary>
        public dtoResult SCU_CheckInOutFileVerifiedCloudCall(FileRecord fileRec, bool bTrueForCheckinFalseForCheckout)
        {
            dtoResult ret = new dtoResult();
            try
            {
                string fmapBaseRevisionID = fileRec.GetBaseRevisionID();
                if (fmapBaseRevisionID.IsNullEmpty())
                {
                    Logging.LogSetErrorMessage(log, ret, "The file had no base revision ID, cannot be checked out.");
                    return ret;
                }

                var sharedTopicSettings = new SoLockCloudFile<SharedTopicSettingsContainer>(this.Host, CloudFileType.CFT_CHANNEL_SETTINGS, fileRec.TopicID);

                SharedTopicSettingsContainer cloudSharedTopicSettings;
                bool shouldRetry;
                if (sharedTopicSettings.DownloadCloudFile(true, out cloudSharedTopicSettings, out shouldRetry))
                {
                    SharedFileDetails props = SharedFileDetails.GetBlank();
                    // Example: check-in writes an empty lock holder, which clears it through
                    // CopyNonNullProps, and check-out writes this device's profile ID.
                    props.LockedByDeviceProfileID = bTrueForCheckinFalseForCheckout ? string.Empty : FendaDorConfig.DeviceProfileID;

                    var targetFD = cloudSharedTopicSettings.FileDetails.Values.Where(qry => qry.FmapBaseRevisionID.ToLower() == fmapBaseRevisionID.ToLower()).FirstOrDefault();
                    if (targetFD == null)
                    {
                        log.InfoFormat("Creating new File Details record for {0}", fmapBaseRevisionID);
                        SharedFileDetails fd = new SharedFileDetails();
                        fd.FmapBaseRevisionID = fmapBaseRevisionID;
                        fd.Deleted = false;
                        ReflectionHelper.CopyNonNullProps(props, fd);
                        cloudSharedTopicSettings.FileDetails[fmapBaseRevisionID] = fd;
                    }
                    else
                    {
                        ReflectionHelper.CopyNonNullProps(props, targetFD);
                    }

                    if (sharedTopicSettings.UploadSharedCloudFile(cloudSharedTopicSettings))
                        ret.Result = true;
                    else
                        Logging.LogSetErrorMessage(log, ret, "Could not contact peers to complete transaction. Are you online?");
                }
                else
                    Logging.LogSetErrorMessage(log, ret, "Could not contact peers to complete transaction. Are you online?");

            }
            catch (Exception ex)
            {
                Logging.LogSetErrorMessage(log, ret, "Could not obtain lock for file editing.\r\n\r\n" + ex.Message);
            }
            return ret;
        }
        #endregion File Details

        /// <summary>
        /// Returns merged settings for the circle's channels of the requested kind. The channel
        /// list is copied under the circle mutex, and the merged objects are built outside it from
        /// those copies. A channel whose merge throws is logged and left out, and the other
        /// channels are still returned.
        /// </summary>
        internal List<TopicMergedSettings> GetTopicsForTopicType(TopicType chanType)
        {
            List<TopicMergedSettings> ret = new List<TopicMergedSettings>();
            try
            {
                List<TopicPublicSettings> channelsReadOnly = new List<TopicPublicSettings>();
                using (new PaMutex(MutexName))
                {
                    foreach (TopicPublicSettings chan in this.GetPublicChannelInfoMemberOrNot())
                    {
                        channelsReadOnly.Add(new TopicPublicSettings(chan));
                    }
                }

                foreach (var channel in channelsReadOnly)
                {
                    // IsDeleted may be null, and NullSafeToBool treats null as not deleted.
                    if (channel.IsDeleted.NullSafeToBool()) continue;

                    bool add = false;
                    // NormalTopic takes TopicType 1, DirectMessageTopic takes 2, and
                    // NormalAndDirectMessageTopic takes both. A channel with any other TopicType
                    // value is never returned.
                    if (chanType == TopicType.NormalTopic)
                    {
                        if (channel.TopicType == 1)
                            add = true;
                    }
                    if (chanType == TopicType.DirectMessageTopic)
                    {
                        if (channel.TopicType == 2)
                            add = true;
                    }
                    if (chanType == TopicType.NormalAndDirectMessageTopic)
                    {
                        if (channel.TopicType == 2 || channel.TopicType == 1)
                            add = true;
                    }

                    if (add == true)
                    {
                        try
                        {
                            TopicMergedSettings pub = TopicMergedSettings.GetTopicMergedSettingsOptimized(channel, Host);
                            ret.Add(pub);
                        }
                        catch (Exception ex)
                        {
                            EH.StdLog("unable to create TopicMergedSettings", log, 70000, ex, true, null, ReflectionHelper.PrintNameVal(() => channel.ID, false), ReflectionHelper.PrintNameVal(() => chanType, false));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => chanType, false));
            }
            return ret;
        }

        /// <summary>
        /// Adds or removes the given members in each listed channel's member list in the circle
        /// settings file, under one lock. It uploads only if every channel was processed. Otherwise
        /// it stops at the first bad channel, releases the lock and leaves ret with an error.
        /// Example: TopicIDs [X, the default topic] processes X, then stops at the default topic,
        /// so nothing, including the change to X, is uploaded.
        /// </summary>
        public void SCU_ChannelMembersManage(TopicMemberManage txnData, MessagesPCL.dtoResult ret)
        {
            try
            {
                ret.Result = true;
                ret.MessageText = @"Removed topic members successfully.";
                var myMPFid = Host.GetMasterID();

                var sharedCircleSettings = new SoLockCloudFile<SharedCircleSettingsContainer>(Host, CloudFileType.CFT_CIRCLE_SETTINGS);

                SharedCircleSettingsContainer cloudSharedSettings;
                bool shouldRetry;
                if (sharedCircleSettings.DownloadCloudFile(true, out cloudSharedSettings, out shouldRetry))
                {     // here since we've taken a lock, CircleSettingsContainer should be up to date with Cloud circle settings

                    foreach (var chanID in txnData.TopicIDs)
                    {
                        // The fixed ID of the first channel is compared exactly, with case
                        // respected, and no member change is allowed for it.
                        if (chanID == "87654321-a314-4202-b959-c981a6bc3c24")
                        {
                            Logging.LogSetErrorMessage(log, ret, @"Cannot remove members from default topics.");
                            break;
                        }
                        // Channels are matched by lower-cased ID. A channel not found also stops
                        // the loop with an error.
                        var chan = cloudSharedSettings.Channels.Values.Where(qry => qry.ID.ToLower() == chanID.ToLower()).FirstOrDefault();
                        if (chan != null)
                        {
                            foreach (var memberID in txnData.MemberMPFIDs)
                            {
                                if (txnData.Action == MemberManageAction.MEMBER_REMOVE)
                                {
                                    // Every case-insensitive match is removed, so duplicates go
                                    // too. Removing a member who is not present changes nothing
                                    // but is still logged.
                                    chan.MembersMasterProfileIDs.RemoveAll(qry => qry.ToLower() == memberID.ToLower());
                                    log.InfoFormat("Removed member {0} from topic {1}", memberID, chan.ID);
                                }
                                else if (txnData.Action == MemberManageAction.MEMBER_ADD)
                                {
                                    // An add is skipped with a warning if a case-insensitive match
                                    // is already listed, so the list does not gain duplicates
                                    // through this path.
                                    var memberEntry = chan.MembersMasterProfileIDs.Where(qry => qry.ToLower() == memberID.ToLower()).FirstOrDefault(); ;
                                    if (memberEntry == null)
                                    {
                                        chan.MembersMasterProfileIDs.Add(memberID);
                                        log.InfoFormat("Added member {0} to topic {1}", memberID, chan.ID);
                                    }
                                    else
                                    {
                                        log.WarnFormat("User {0} already in topic {1}, cannot add", memberID, chan.ID);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Logging.LogSetErrorMessage(log, ret, @"Cannot remove members from default topics.");
                            break;
                        }
                        if (ret.Result == false)
                            break;
                    }

                    // ret.Result is true here only if no channel failed, and it then becomes the
                    // upload result.
                    if (ret.Result)
                        ret.Result = sharedCircleSettings.UploadSharedCloudFile(cloudSharedSettings);
                    else
                        sharedCircleSettings.ReleaseLock();
                }
                else
                {
                    ret.Result = false;
                    ret.MessageText = @"Failure accessing circle settings.";
                }
            }
            catch (Exception ex)
            {
                Logging.LogExceptionSetErrorMessage(log, ret, ex, "Failure updating circle settings. {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns true for the fixed first-channel ID or an empty ID, because every user counts as
        /// a member of those. Otherwise it returns true only if the channel is in the in-memory
        /// circle settings and lists the current user's master profile ID, ignoring case. An
        /// unknown channel or an exception returns false.
        /// </summary>
        public bool IsCurrentMemberOfTopic(string channelID)
        {
            bool ret = false;

            try
            {
                if (channelID.EqualsInsensitive("87654321-a314-4202-b959-c981a6bc3c24") || channelID.IsNullEmpty())
                {
                    ret = true;
                }
                else
                {
                    using (new PaMutex(MutexName))
                    {
                        var topic = this.CircleSettingsContainer.Channels.Values.Where(qry => qry.ID.EqualsInsensitive(channelID)).FirstOrDefault();
                        if (topic != null)
                        {
                            ret = topic.MembersMasterProfileIDs.Where(qry2 => qry2.EqualsInsensitive(Host.PeerCache.GetMasterProfileCurrentUser().MasterProfileID)).FirstOrDefault() != null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => channelID, false));
            }

            return ret;
        }

    }
}
