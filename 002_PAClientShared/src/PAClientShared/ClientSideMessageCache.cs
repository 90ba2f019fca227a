/*
 * Keeps an in-memory list of chat entries for display. The list is filled from the database
 * through Host.PaSql, either a whole topic or one page at a time, from live messages passed to
 * HandleChatStreamRelatedMessage, and from locally built system notices. After a load or add,
 * EnsureAvatarThumbnailAndGroupByUser blanks repeated avatars within a run of entries from one
 * user on one day and saves user thumbnails, and day divider entries are added so each calendar
 * day has one. SaveEditedMessage and MarkMessageDeleted do not change the cache: they check the
 * message's age and send a markup message whose context is the target ID, which
 * AddUpdateDeleteMessage applies on receipt. The entry list is also the lock object for most reads
 * and writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using static PAClientShared.G;


using MessagesPCL;


namespace PAClientShared
{
    public class ClientSideMessageCache
    {
        public FendaDorHost Host;
        public const string NO_FILTERING = "";
        public const string NO_TARGET_OBJECTID = "";

        /// <summary>
        /// Static, so one logger is shared by every cache instance; it is created lazily on first
        /// use of the log property.
        /// </summary>
        static IPALog m_log;
        static IPALog log
        {
            get
            {
                if (m_log == null) m_log = Logging.GetClassLogger("");
                return m_log;
            }
        }

        /// <summary>
        /// Holds messages, system notices and day divider entries together in insertion order, not
        /// date order. Readers that need chronological order sort it themselves, as CurrentMessages
        /// and EnsureAvatarThumbnailAndGroupByUser do.
        /// </summary>
        List<ChatEntryForJS> m_CurrentMessages = new List<ChatEntryForJS>();
        /// <summary>
        /// Its only job is to stop AddUpdateDeleteMessage from adding a live message twice. Entries
        /// loaded from the database are not recorded here, and only Clear empties it. Because the
        /// comparer ignores case under the current culture, IDs that differ only in case count as
        /// one.
        /// </summary>
        public HashSet<string> m_SeenMessages = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase); //key is msgId

        public ClientSideMessageCache(FendaDorHost host)
        {
            Host = host;
        }

        /// <summary>
        /// The getter returns a new list sorted by MessageDateTime, taken under the lock, so
        /// callers can enumerate it while the cache changes. The setter swaps in the given list
        /// object itself, unsorted. That object then becomes what every later lock statement locks
        /// on.
        /// </summary>
        public List<ChatEntryForJS> CurrentMessages
        {
            get
            {
                var t = new List<ChatEntryForJS>();
                lock (m_CurrentMessages)
                {
                    t = m_CurrentMessages.OrderBy(x => x.MessageDateTime).ToList();
                }
                return t;
            }
            set
            {
                m_CurrentMessages = value;
            }
        }

        /// <summary>
        /// Sorts a copy under the lock, exactly as the CurrentMessages getter does, then returns
        /// the result of DeepClone cast back to the list type.
        /// </summary>
        public List<ChatEntryForJS> GetDeepCloneCurrentMessagesLockSafe()
        {
            var t = new List<ChatEntryForJS>();
            lock (m_CurrentMessages)
            {
                t = (List<ChatEntryForJS>)m_CurrentMessages.OrderBy(x => x.MessageDateTime).ToList().DeepClone();
            }
            return t;
        }

        #region public methods

        //added msgTypes param - so ppl can decide which types (or what conditions) of message types to load, so we can
        //save on loading EVERYTHING - esp if history is big - and slim down the number of messages loaded/cached.
        public PagedResultSetInfo LoadPageOfMessages(string topicId, int pageIndexRequested, int pageSize, List<MessageTypes> msgTypes, string targetObjectId, string objectPath, string contextId, List<MessageSubTypes> msgSubTypes)
        {
            // The page index is 1-based: page 1 skips nothing, and page 2 with pageSize 20 skips
            // 20 and takes 20. Pages are cut from the result sorted newest first, so page 1 holds
            // the most recent messages.
            var retVal = new PagedResultSetInfo();

            var et = new ElapsedTimer(new StackFrame().GetMethod().Name);
            try
            {
                retVal.StreamPageIndex = pageIndexRequested;
                if (Host.PaSql == null)
                {
                    log.WarnFormat("{0} PaSqlHost was null", new StackFrame().GetMethod().Name);
                    // Replaces the list directly rather than through the CurrentMessages setter.
                    // It assigns a new lock object without sorting.
                    m_CurrentMessages = new List<ChatEntryForJS>();
                }
                else
                {
                    var messagesFillOutMasterProfileDetails = Host.PaSql.GetMessagesFillOutMasterProfileDetails
                        (Host.PaSql, topicId, msgTypes, et, objectPath, contextId, msgSubTypes).OrderByDescending(o => o.MessageDateTime).ToList();

                    var theRange = new List<ChatEntryForJS>();

                    //See if we are doing a search for target and its not the first page load
                    if (targetObjectId.NotNullEmpty())
                    {
                        // Looks for the target by exact, case-sensitive ID. If it is not found,
                        // the last index is used instead, so every page is loaded.
                        var keyPosition = messagesFillOutMasterProfileDetails.FindIndex(qry => qry.MsgID == targetObjectId);
                        if (keyPosition == -1)
                            keyPosition = messagesFillOutMasterProfileDetails.Count - 1;

                        // Converts the 0-based index into the 1-based page holding it. For
                        // example, index 45 with pageSize 20 gives 45/20+1 = 3, so the first 60
                        // entries are taken and StreamPageIndex becomes 3. This loads every page
                        // up to and including the target's, not just that one page.
                        var targetPageInRange = keyPosition / pageSize + 1;

                        theRange = messagesFillOutMasterProfileDetails.Take(targetPageInRange * pageSize).ToList();
                        retVal.StreamPageIndex = targetPageInRange;

                        log.InfoFormat("{0} found target {1} on page #{2}", new StackFrame().GetMethod().Name, targetObjectId, targetPageInRange);
                    }
                    else
                    {
                        theRange = messagesFillOutMasterProfileDetails.Skip((pageIndexRequested - 1) * pageSize).Take(pageSize).ToList();
                    }

                    // Appends rather than replaces, so successive page loads accumulate in the
                    // cache.
                    m_CurrentMessages.AddRange(theRange);

                    // Compares the total against the entries covered up to StreamPageIndex. With
                    // 70 messages, page 3 and pageSize 20, 70 > 60 is true, so more results are
                    // reported.
                    retVal.MoreResultsAvailable = messagesFillOutMasterProfileDetails.Count > (retVal.StreamPageIndex * pageSize);

                    // Grouping runs before divider insertion. EnsureDayDividers then adds dividers
                    // for any new days among the appended entries.
                    EnsureAvatarThumbnailAndGroupByUser( et);

                    EnsureDayDividers();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => topicId, false));
            }

            return retVal;
        }

        /// <summary>
        /// Loads all chat entries for the topic from the database into the cache.
        /// </summary>
        public void GetChatEntriesFromDb(string topicID, List<MessageTypes> msgTypes, ElapsedTimer et, string objectPath, string contextId, List<MessageSubTypes> subTypes)
        {
            try
            {
                if (Host.PaSql == null)
                {
                    log.WarnFormat("{0} PaSqlHost was null", new StackFrame().GetMethod().Name);
                    CurrentMessages = new List<ChatEntryForJS>();
                    return;
                }

                // Unlike LoadPageOfMessages, this replaces the whole cache with the full result
                // through the setter. Nothing is sorted here.
                CurrentMessages = Host.PaSql.GetMessagesFillOutMasterProfileDetails
                    (Host.PaSql, topicID, msgTypes, et, objectPath, contextId, subTypes);

                EnsureAvatarThumbnailAndGroupByUser( et);

                EnsureDayDividers();
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => topicID, false));
            }
        }

        public string ShowSystemInternalInfoMessage(string message)
        {
            // Stays empty if an exception is thrown before the ID is assigned, so an empty return
            // means no notice was created.
            var msgId = String.Empty;
            try
            {
                var js = new ChatEntryForJS();
                js.MessageType = (int)MessageTypes.MarkupText;
                js.MarkupText = js.MarkupTextNotEnhanced = message;
                // A fresh GUID per call, so repeated notices with the same text are never treated
                // as duplicates by m_SeenMessages.
                js.MsgID = msgId = Guid.NewGuid().ToString();
                js.MasterProfileID = string.Empty; //this has to go on last cause of no init
                // The same image is requested twice, once with true for ThumbnailPath and once
                // with false for avatarPath.
                var pathToSystemImage = ClientShared.Instance.PlatformSpecificHandler.GetThumbnailPlatformPathForImageFile(WellKnownImages.ROBOT_PERSON_IMAGE, true);
                js.ThumbnailPath = pathToSystemImage;
                js.avatarPath =
                    ClientShared.Instance.PlatformSpecificHandler.GetThumbnailPlatformPathForImageFile(
                        WellKnownImages.ROBOT_PERSON_IMAGE, false);

                js.DeviceProfileId = string.Empty; //this has to go on last cause of no init
                // MessageDateTime is set so the notice sorts by its creation time. MessageTime and
                // the header time are both derived from this one value, so they agree.
                js.MessageDateTime = DateTime.UtcNow;
                js.MessageTime = js.MessageDateTime.UtcToJavascriptMillisecondsLocal();
                js.MessageHeaderName = "System";
                js.MessageHeaderDateTime = js.MessageDateTime.ToLocalTime().ToShortTimeString();
                js.UserName = "System User";
                js.Deleted = false;

                // Bypasses m_SeenMessages checking and day divider insertion. The notice is
                // appended at the end and its ID recorded as seen.
                AddNonPvmBasedMessage(js);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return msgId;
        }

        public void LoadWaitMessageIntoCache()
        {
            try
            {
                var js = new ChatEntryForJS();
                js.MessageType = (int)MessageTypes.MarkupText;
                js.MarkupText = js.MarkupTextNotEnhanced = "Please wait while peer data is synced.";
                js.MsgID = Guid.NewGuid().ToString();
                js.MasterProfileID = string.Empty; //this has to go on last cause of no init
                var pathToSystemImage = ClientShared.Instance.PlatformSpecificHandler.GetThumbnailPlatformPathForImageFile(WellKnownImages.ROBOT_PERSON_IMAGE, true);
                js.ThumbnailPath = pathToSystemImage;
                js.DeviceProfileId = string.Empty; //this has to go on last cause of no init
                // Unlike ShowSystemInternalInfoMessage, this leaves MessageDateTime and avatarPath
                // unset. MessageDateTime keeps the type's default, which decides where
                // date-ordered reads such as CurrentMessages place this entry.
                js.MessageTime = DateTime.UtcNow.UtcToJavascriptMillisecondsLocal();
                js.MessageHeaderName = "System";
                js.MessageHeaderDateTime = DateTime.UtcNow.ToLocalTime().ToShortTimeString();
                js.UserName = "System User";
                js.Deleted = false;

                AddNonPvmBasedMessage(js);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        public ChatEntryForJS GetMsgById(string msgId)
        {
            ChatEntryForJS theModel = null;

            try
            {
                // Matches the ID exactly, with case, and reads without taking the lock. Returns
                // null when no entry matches.
                theModel = m_CurrentMessages.Where(qry => qry.MsgID == msgId).FirstOrDefault();
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msgId, false));
            }

            return theModel;
        }

        public string GetMarkupForMsgID(string msgID)
        {
            string ret = string.Empty;
            try
            {
                lock (m_CurrentMessages)
                {
                    // Case-insensitive match. Returns the markup as received, before
                    // EnhanceMarkup, or an empty string if no entry matches.
                    var msg = m_CurrentMessages.Where(qry => qry.MsgID.EqualsInsensitive(msgID)).FirstOrDefault();
                    if (msg != null)
                        ret = msg.MarkupTextNotEnhanced;
                    else
                        log.WarnFormat("{0} could not find message for {1}", new StackFrame().GetMethod().Name, msgID);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msgID, false));
            }
            return ret;
        }

        public void EnsureDayDividers()
        {
            var et = new ElapsedTimer(new StackFrame().GetMethod().Name);

            try
            {
                lock (m_CurrentMessages)
                {
                    // New dividers are gathered in a separate list and added after the loop.
                    // Adding to m_CurrentMessages while enumerating it would make foreach throw
                    // InvalidOperationException.
                    var dayDividers = new List<ChatEntryForJS>();

                    // Starts from the divider IDs already cached, so repeated calls add nothing
                    // for days that already have a divider.
                    var currentDayDividerDateIds =  
                        m_CurrentMessages.Where(qry => qry.ClientEntryType == EntryTypeEnum.DayDivider)
                            .Select(qry => qry.DayDividerID).ToList();

                    foreach ( var js in m_CurrentMessages)
                    {
                        // Each entry's day ID comes from its MessageDateTime. The first entry met
                        // for a new day becomes the source passed to NewDayDivider.
                        var thisId = ChatEntryForJS.GetDayDividerId(js.MessageDateTime);
                        if ( currentDayDividerDateIds.Contains(thisId))
                            continue;

                        // Recording the ID at once means later entries from the same day in this
                        // pass are skipped. Each day gets exactly one new divider.
                        currentDayDividerDateIds.Add(thisId);
                        dayDividers.Add(ChatEntryForJS.NewDayDivider(js));
                    }

                    m_CurrentMessages.AddRange(dayDividers);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }

            et.ElapsedMs();
        }

        public void HandleChatStreamRelatedMessage(MessageWithUserID msg)
        {
            string msgAffected = string.Empty;
            // The sender's UserID is passed in the deviceProfileID position.
            var listIsNew = AddUpdateDeleteMessage(msg, msg.UserID,out msgAffected);

            // The platform handler is told only when the cache actually changed. That means a new
            // message was added, or an edit or delete found its target.
            if (listIsNew)
                ClientShared.Instance.PlatformSpecificHandler.MsgAffectedByAddUpdate(msgAffected);
        }

        public void Clear()
        {
            lock (m_CurrentMessages)
            {
                // Both collections are cleared under one lock, so a concurrent
                // AddUpdateDeleteMessage cannot see an emptied list with stale seen IDs.
                m_CurrentMessages.Clear();
                m_SeenMessages.Clear();
            }
        }

        /// <summary>
        /// -report if this was edit/del or new, so can ensure user thumbnail
        /// </summary>
        public bool AddUpdateDeleteMessage(MessageWithUserID msg, string deviceProfileID, out string msgIdAffected)
        {
            bool ret = false;
            msgIdAffected = string.Empty;

            try
            {
                // The message's own ID is reported by default. It is replaced by the target ID
                // only when an edit or delete matches a cached entry.
                msgIdAffected = msg.MsgID;

                //HERE IS WHERE DO WE ALSO ACCEPT edit /editmarkup and /del/deletemarkup now.
                if (msg.IsEditDeleteMarkup())
                {
                    lock (m_CurrentMessages)
                    {
                        // Edit and delete messages carry the ID of the message they change in
                        // Context, which SaveEditedMessage and MarkMessageDeleted set. The match
                        // ignores case.
                        var m = m_CurrentMessages.Where(qry => qry.MsgID.EqualsInsensitive(msg.Context)).FirstOrDefault();
                        if (m != null)
                        {
                            // An edit updates both the raw markup and the platform-enhanced
                            // markup. Any other edit/delete type only sets Deleted, and the entry
                            // stays in the list.
                            if (msg.MsgType == (int)MessageTypes.MessageMarkupTextEdited)
                            {
                                m.MarkupTextNotEnhanced = msg.MarkupText;
                                m.MarkupText = ClientShared.Instance.PlatformSpecificHandler.EnhanceMarkup(msg.MarkupText);
                            }
                            else
                            {
                                m.Deleted = true;
                            }
                            msgIdAffected = msg.Context; //its a match, use context as msgIdAffected
                            ret = true;
                        }
                    }
                }
                else
                {
                    // A new message is added only if its ID has not been seen. A repeat returns
                    // false and leaves the cache unchanged.
                    if (!m_SeenMessages.Contains(msg.MsgID))
                    {
                        AddCacheEntryForMsg(msg, deviceProfileID);
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msg, false));
            }
            return ret;
        }


        #endregion //public methods
        /// <summary>
        /// Walks non-deleted entries in date order, keeping the key of the previous entry that has
        /// a MasterProfileID. An entry's avatar is blanked when its MasterProfileID and
        /// DayDividerID both match that previous key. For three consecutive messages from one user
        /// on one day, the first keeps its avatar and the next two are blanked.
        /// </summary>
        public void EnsureAvatarThumbnailAndGroupByUser(ElapsedTimer et)
        {
            // Local to one pass, so each user's thumbnail is checked at most once per call, but
            // again on the next call.
            var seenUser = new HashSet<string>();

            try
            {
                lock (m_CurrentMessages)
                {
                    string lastOne = string.Empty;

                    foreach (var js in (from ChatEntryForJS qry in m_CurrentMessages where !qry.Deleted orderby qry.MessageDateTime select qry).ToList())
                    {
                        if (js.MasterProfileID == null)
                        {
                            // An entry with no MasterProfileID breaks the run. The next entry from
                            // any user keeps its avatar.
                            lastOne = string.Empty;
                        }
                        else
                        {
                            CheckThumbNailOnDisk(seenUser, js.MasterProfileID);

                            //New RULE ; only if we are newly going messages AND the last one (DAY DIVIDER) lines up
                            if (js.avatarPath.NotNullEmpty() && GetDayMpfIdDayDividerKey(js) == lastOne)
                            {
                                js.avatarPath = string.Empty;
                            }
                            // The key is updated even when the avatar was just blanked, so the run
                            // continues across every entry in it.
                            lastOne = GetDayMpfIdDayDividerKey(js);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log,ex);
            }
            et.ElapsedMs();
        }

        private void CheckThumbNailOnDisk(HashSet<string> seenUser, string masterProfileId)
        {
            try
            {
                if (Host != null)
                {
                    // HashSet.Add returns false for a user already handled in this pass. That
                    // skips the profile lookup and the thumbnail save.
                    if (seenUser.Add(masterProfileId))
                    {
                        var master = Host.PeerCache.GetMasterProfileByID(masterProfileId);
                        if (master != null)
                            ImageRelated.SaveThumbnailFileToDisk(UserInterfaceShared.GetMasterProfileImageBytesSafe(master));
                        else
                            log.InfoFormat("{0} failed to get GetMasterProfileByID for mpf:{1}", new StackFrame().GetMethod().Name, masterProfileId);
                    }
                }
                else
                    log.InfoFormat("{0} failed host was null for mpf:{1}", new StackFrame().GetMethod().Name, masterProfileId);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => masterProfileId, false));
            }
        }


        /// <summary>
        /// The caller's list must not be null. IDs of every updated entry are appended to it, and
        /// nothing already in it is removed.
        /// </summary>
        public void UpdateMessagesWithNewUserDetails(string masterProfileID, List<string> listMessagesForMasterProfile)
        {
            try
            {
                if (Host != null)
                {
                    var et = new ElapsedTimer(EH.MethodName("UpdateMessagesWithNewUserDetails"));
                    log.InfoFormat("{0} for MPF {1}", new StackFrame().GetMethod().Name, masterProfileID);
                    var master = Host.PeerCache.GetMasterProfileByID(masterProfileID);
                    if (master != null)
                    {
                        lock (m_CurrentMessages)
                        {
                            // The avatar path is computed once and reused for every matching
                            // entry.
                            string avatarPath = ClientShared.Instance.PlatformSpecificHandler.GetAvatarPathForMasterProfile(master);
                            foreach (var js in m_CurrentMessages)
                            {
                                // An entry without a MasterProfileID is resolved through its
                                // DeviceProfileId. It is updated only when that device belongs to
                                // the profile being refreshed, and it then gains the
                                // MasterProfileID as well.
                                if (js.MasterProfileID.IsNullEmpty())
                                {
                                    //UPDATE MPF from cached DeviceProfileID
                                    if (js.DeviceProfileId != null)
                                    {
                                        var master2 = Host.PeerCache.GetMasterProfileForDeviceID(js.DeviceProfileId);
                                        if (master2 != null && master2.MasterProfileID.EqualsInsensitive(masterProfileID))
                                        {
                                            listMessagesForMasterProfile.Add(js.MsgID);

                                            js.MasterProfileID = master2.MasterProfileID;

                                            js.UserName = master.MasterProfileDisplayName;
                                            js.avatarPath = avatarPath;
                                        }
                                    }
                                }
                                else if (js.MasterProfileID == master.MasterProfileID)
                                {
                                    js.UserName = master.MasterProfileDisplayName;
                                    js.avatarPath = avatarPath;
                                    listMessagesForMasterProfile.Add(js.MsgID);
                                }
                            }
                        }

                        // Runs after the loop, because filling in MasterProfileIDs and avatar
                        // paths can create new runs for grouping to blank.
                        EnsureAvatarThumbnailAndGroupByUser(et);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => masterProfileID, false));
            }
        }

        private void AddCacheEntryForMsg(MessageWithUserID msg, string deviceProfileID)
        {
            try
            {
                var js = new ChatEntryForJS();
                // The deviceProfileID parameter is used only in the exception log. Profile details
                // come from the message and Host.
                js = ChatEntryForJS.FromMessageWithUserIdFillOutMasterProfileDetails(msg, Host);

                lock (m_CurrentMessages)
                {
                    // The divider is added before the entry itself. Both happen under the lock,
                    // with the entry recorded as seen in the same step.
                    CheckForDayDividerNeeded(msg, js);

                    m_CurrentMessages.Add(js);
                    m_SeenMessages.Add(js.MsgID);
                    var et = new ElapsedTimer(EH.MethodName("AddCacheEntryForMsg"));
                    // Called while the lock is already held. C# lock is re-entrant on the same
                    // thread, so the nested lock inside does not block.
                    EnsureAvatarThumbnailAndGroupByUser(et);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => deviceProfileID, false), ReflectionHelper.PrintNameVal(() => msg, false));
            }
        }

        /// <summary>
        /// The caller must hold the lock on m_CurrentMessages. The day is taken from msg.MsgTime,
        /// while EnsureDayDividers uses each entry's MessageDateTime.
        /// </summary>
        private void CheckForDayDividerNeeded( MessageWithUserID msg, ChatEntryForJS js)
        {
            var thisID = ChatEntryForJS.GetDayDividerId(msg.MsgTime);

            if ( m_CurrentMessages.Where(qry => qry.ClientEntryType == EntryTypeEnum.DayDivider && qry.DayDividerID == thisID).FirstOrDefault() == null)
            {
                var entry = ChatEntryForJS.NewDayDivider(js);
                m_CurrentMessages.Add(entry);
            }
        }

        /// <summary>
        /// Here on server so we can set the displayname 
        /// </summary>
        public dtoResult SaveEditedMessage(FendaDorHost host, string channelId, ChatHostType hostType, string objectPath, string editedMarkup, string msgIdBeingEdited)
        {
            var dtoResult = new dtoResult();

            try
            {
                // msgIdBeingEdited->the msgId to edit
                log.InfoFormat("{0} msgid:{1}\r\nnewMarkup:{2}", new StackFrame().GetMethod().Name, msgIdBeingEdited, editedMarkup);

                // Sets Result on the dto. The edit is sent only when the message was found and is
                // young enough, or when the dto already reported success.
                CheckMessageAge( msgIdBeingEdited, dtoResult, host); 
                if ( dtoResult.Result)
                    UserInterfaceShared.SendMarkupTextMessage(MessageTypes.MessageMarkupTextEdited, UserInterfaceShared.GetMsgSubType(hostType), host, editedMarkup, channelId, msgIdBeingEdited, objectPath, string.Empty); //use msgIdBeingEdited as the context, so chatmessagehandler can match to AffectedMessageID
            }
            catch (Exception ex)
            {
                dtoResult.Failed(ex.Message);
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msgIdBeingEdited, false), ReflectionHelper.PrintNameVal(() => channelId, false));
            }

            return dtoResult;
        }

        /// <summary>
        /// Two entries share a key only when both MasterProfileID and DayDividerID are equal, which
        /// limits avatar grouping to one user within one day.
        /// </summary>
        private string GetDayMpfIdDayDividerKey(ChatEntryForJS entry)
        {
            return String.Format("{0}-{1}",entry.MasterProfileID,entry.DayDividerID);
        }

        public void AddNonPvmBasedMessage(ChatEntryForJS js, int? position = null)
        {
            lock (m_CurrentMessages)
            {
                // Any non-null position inserts at the front, and its value is not otherwise used.
                // Null appends at the end.
                if ( position == null)
                    m_CurrentMessages.Add(js);
                else
                    m_CurrentMessages.Insert(0,js);

                m_SeenMessages.Add(js.MsgID);
            }
        }

        public dtoResult MarkMessageDeleted(FendaDorHost host, string channelId, ChatHostType hostType, string objectPath, string msgIdToDelete)
        {
            log.InfoFormat("{0} msgid:{1}", new StackFrame().GetMethod().Name, msgIdToDelete);

            dtoResult ret = new dtoResult();

            try
            {
                // The same age gate as SaveEditedMessage. The delete is sent with an empty markup
                // and the target ID as context, which AddUpdateDeleteMessage then matches.
                CheckMessageAge( msgIdToDelete, ret, host);
                if ( ret.Result)
               
                    UserInterfaceShared.SendMarkupTextMessage(MessageTypes.MessageDeleted, UserInterfaceShared.GetMsgSubType(hostType), host, string.Empty, channelId, msgIdToDelete, objectPath, string.Empty);//use msgIdToEdit as the message context
            }
            catch (Exception ex)
            {
                ret.Failed(ex.Message);
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => channelId, false), ReflectionHelper.PrintNameVal(() => msgIdToDelete, false));
            }

            return ret;
        }

        private void CheckMessageAge( string msgId, dtoResult dto, FendaDorHost host)
        {
            try
            {
                // If no cached entry matches, the dto is left as the caller created it, so the
                // caller's Result check depends on that initial state.
                var msg = m_CurrentMessages.Where(qry => qry.MsgID.EqualsInsensitive(msgId)).FirstOrDefault();
                if ( msg != null)
                {
                    //Insures are allowed to edit/delete new messages
                    var span = TimeFix.UtcNow.Subtract(msg.MessageTime.ToDateTimeUtcFromJavaScriptMilliseconds());
                    var ageMinutes = span.TotalMinutes;
                    // The limit is in minutes. With MaxAgeToEditDeleteMsg set to 15, a
                    // 20-minute-old message fails and a 10-minute-old one succeeds.
                    if ( ageMinutes > host.Settings.MaxAgeToEditDeleteMsg)
                        dto.Failed("This message is too old to be modified.");
                    else
                        dto.Succeeded(string.Empty);
                }
            }
            catch (Exception ex)
            {
                // An exception during the check is logged and recorded on the dto through
                // Logging.LogExceptionSetErrorMessage, rather than thrown to the caller.
                Logging.LogExceptionSetErrorMessage(log,dto,ex,"Unable to check message age.");
            }
        }
    }
}
