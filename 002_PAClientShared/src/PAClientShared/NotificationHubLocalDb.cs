/*
 * Keeps an in-memory store of notification entries, local dismissals and push work items, each
 * keyed by message or notification ID. Changes are written to disk through the shared hub's
 * PersistToDisk. An incoming message enters through RecordNotification, which drops IDs already
 * stored. Otherwise it builds an entry from the message and host, stores it, calls the base class
 * grooming step, persists, and finally shows a toast. Dismissals and work items are added or
 * updated and then persisted, and every public path logs and swallows exceptions. A serializable
 * dismissal record with a short text form is also defined.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;

using MessagesPCL;

namespace PAClientShared
{
    public class NotificationHubLocalDb : BaseNotificationHubDb
    {
        private static IPALog m_log;
        /// <summary>
        /// The logger is created on first access and cached in the static field, shared by all
        /// instances.
        /// </summary>
        private static IPALog log { get { if (m_log == null) m_log = Logging.GetClassLogger(""); return m_log; } }

        /// <summary>
        /// Limits passed to TruncateWithMessageInMiddle: file names are cut to 40 characters and
        /// message excerpts to 256.
        /// </summary>
        private const int MAX_FILENAME_LEN = 40;
        private const int MAX_EXCERPT_LEN = 256;

        /// <summary>
        /// Keys compare case-insensitively under the current culture, so two message IDs differing
        /// only in letter case map to one entry.
        /// </summary>
        public Dictionary<string, PaQueryResultEntry> AllNotifications = new Dictionary<string, PaQueryResultEntry>(StringComparer.CurrentCultureIgnoreCase);
        public Dictionary<string, NotificationHubDismissalRecord> LocalDismissals = new Dictionary<string, NotificationHubDismissalRecord>(StringComparer.CurrentCultureIgnoreCase);
        public Dictionary<string, NotificationHubMpnWorkItemRecord> LocalMpnWorkItems = new Dictionary<string, NotificationHubMpnWorkItemRecord>(StringComparer.CurrentCultureIgnoreCase);

        public NotificationHubLocalDb()
        {
            // Sets the file name and full path fields inherited from the base class, rooted at the
            // configured base folder.
            JsonFileName = "PSNHUBEntries2.json";
            JsonFilePath = Path.Combine(FendaDorConfig.BaseFolder, JsonFileName);
        }

        /// <summary>
        /// Replaying a message ID already in AllNotifications only logs a warning, so the same
        /// message never produces a second entry or toast. A toast is shown only when
        /// RecordEntryAndSave returned an entry (no exception) and a platform handler is
        /// registered.
        /// </summary>
        internal void RecordNotification(MessageWithUserID msg, FendaDorHost host, string mpfIDForSource)
        {
            // Times the whole method. The check runs after the try/catch, so a slow call is warned
            // about (over 4000 ms) even when an exception was caught.
            var elapsed = new ElapsedTimer(MethodBase.GetCurrentMethod().Name);
            try
            {
                PaQueryResultEntry existing;
                if (AllNotifications.TryGetValue(msg.MsgID, out existing))
                {
                    log.WarnFormat("{0} already has an entry for MsgID {1} notification will be discarded", MethodBase.GetCurrentMethod().Name, msg.MsgID);
                }
                else
                {
                    log.InfoFormat("{0} creating new PSNHUBE for {1}", MethodBase.GetCurrentMethod().Name, msg.MarkupText);
                    var newEntry = RecordEntryAndSave(msg, mpfIDForSource, host);
                    if (newEntry != null && ClientShared.Instance.PlatformSpecificHandler != null)
                        ClientShared.Instance.PlatformSpecificHandler.ShowToastNotification(newEntry);
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
            elapsed.ElapsedMs(4000, "{0} took a long time to complete (mutex  holder)", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Fills a new entry from the message and host, stores it under its source message ID,
        /// grooms, then persists. Any exception makes it return null, which tells
        /// RecordNotification to skip the toast. If the failure came after the store, the entry
        /// still remains in the dictionary.
        /// </summary>
        PaQueryResultEntry RecordEntryAndSave(MessageWithUserID msg, string mpfIDForSource, FendaDorHost host)
        {
            PaQueryResultEntry retVal = new PaQueryResultEntry();
            try
            {
                var userName = PaConverters.GetUserNameForDeviceProfileID(host, msg.UserID);
                // msg is passed by ref, so this call may replace the message object that every
                // following field (including MsgID) is read from.
                UserInterfaceShared.TransformSpecialMessageTypesForTopicChat(ref msg, userName);
                retVal.paqre_AppID = host.AppID;
                retVal.paqre_TopicID = msg.ChannelID;
                retVal.paqre_ObjectPath = msg.ObjectPath;
                retVal.paqre_Context = msg.Context;
                retVal.paqre_CircleName = host.GetCircleName();
                var topic = host.GetMergedTopicByID(msg.ChannelID);
                // The null-conditional chain leaves the channel name null when the topic or its
                // private settings are missing.
                retVal.paqre_ChannelName = topic?.PrivateSettings?.Name;
                retVal.paqre_NotifEntryMessage = GetNotifMessageForMsgType(msg, host, userName);
                retVal.paqre_PaObjectType = PaConverters.GetPaObjectTypeForMarkupTextRelatedMessage(msg);
                retVal.paqre_SourceMsgID = msg.MsgID;
                retVal.paqre_SourceDateUTC = msg.MsgTime;
                retVal.paqre_NotifProcessedDateUTC = DateTime.UtcNow;
                retVal.paqre_SourceMPFID = mpfIDForSource;
                // Indexer assignment overwrites instead of throwing if the key already exists.
                AllNotifications[retVal.paqre_SourceMsgID] = retVal;
                GroomOldEntries();
                NotificationHubGlobal.Instance.PersistToDisk();
            }
            catch (Exception ex) { retVal = null;  EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => mpfIDForSource, false), ReflectionHelper.PrintNameVal(() => msg, false)); }
            return retVal;
        }

        /// <summary>
        /// Only MarkupText and ImageBase64 produce text; any other message type yields an empty
        /// string. Example: 300 characters of markup text are shortened to 256 with "..." in the
        /// middle before any file-comment rewrite.
        /// </summary>
        string GetNotifMessageForMsgType(MessageWithUserID msg, FendaDorHost host, string userName)
        {
            string message = string.Empty;
            MessageTypes msgType = (MessageTypes)msg.MsgType;
            if (MessageTypes.MarkupText == msgType)
            {
                message = msg.MarkupText.TruncateWithMessageInMiddle(MAX_EXCERPT_LEN, "...");
                TransformSpecialMessageTypesForNotifications(ref message, msg, host);
            }
            else if (MessageTypes.ImageBase64 == msgType)
            {
                message = "[an image was added]";
                TransformSpecialMessageTypesForNotifications(ref message, msg, host);
            }
            return message;
        }

        static void TransformSpecialMessageTypesForNotifications(ref string ret, MessageWithUserID msg, FendaDorHost host)
        {
            try
            {
                if (msg.ObjectPath.NotNullEmpty() && msg.Context.NotNullEmpty())
                {
                    FileRecord fr = host.FileMapManager.GetCopyOfGlobalFileRecordFromFMAP(msg.ObjectPath);
                    if (fr != null)
                        ret = string.Format("Comment on '{0}': {1}", fr.FileName.TruncateWithMessageInMiddle(MAX_FILENAME_LEN, "..."), ret.TruncateWithMessageInMiddle(MAX_EXCERPT_LEN, "..."));
                    else
                        log.InfoFormat("{0} got a message with an ObjectPath {1} but FileMap lookup failed. This may be because the file has not replicated yet.", MethodBase.GetCurrentMethod().Name, msg.ObjectPath);
                }
            }
            catch (Exception ex)
            {
                // Copied into a local because C# lambdas cannot capture a ref parameter.
                string retForLog = ret;
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msg, false), ReflectionHelper.PrintNameVal(() => retForLog, false));
            }
        }

        /// <summary>
        /// Prunes all three dictionaries against one threshold of now minus tsGroomLimit.
        /// Notifications are compared by their source message time; dismissals and work items by
        /// their record creation date. Each query is snapshotted with ToList first, because
        /// removing from a dictionary while enumerating it throws.
        /// </summary>
        internal override void GroomEntries()
        {
            try
            {
                var dateThreshold = DateTime.UtcNow.Subtract(tsGroomLimit); foreach (var kvp in AllNotifications.Where(kvp => kvp.Value.paqre_SourceDateUTC < dateThreshold).ToList())
                {
                    AllNotifications.Remove(kvp.Key);
                }
                foreach (var kvp in LocalDismissals.Where(kvp => kvp.Value.psnhubr_SourceCreateDateUTC < dateThreshold).ToList())
                {
                    LocalDismissals.Remove(kvp.Key);
                }
                foreach (var kvp in LocalMpnWorkItems.Where(kvp => kvp.Value.psnhubr_SourceCreateDateUTC < dateThreshold).ToList())
                {
                    LocalMpnWorkItems.Remove(kvp.Key);
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
        }

        /// <summary>
        /// An existing dismissal only gets its sync flag updated and keeps its original creation
        /// date. A new one is stamped with G.TimeFix.UtcNow. Either way the toast is hidden and the
        /// store persisted. Passing false records the dismissal as not needing upload.
        /// </summary>
        public void RecordLocalDismissalAndSave(PaQueryResultEntry entry, bool needsCloudUpSync = true)
        {
            try
            {
                NotificationHubDismissalRecord existing = null;
                if (LocalDismissals.TryGetValue(entry.paqre_SourceMsgID, out existing))
                {
                    existing.psnhubr_NeedsCloudUpSync = needsCloudUpSync;
                }
                else
                {
                    LocalDismissals[entry.paqre_SourceMsgID] = new NotificationHubDismissalRecord() { psnhubr_NotificationID = entry.paqre_SourceMsgID, psnhubr_SourceCreateDateUTC = G.TimeFix.UtcNow, psnhubr_NeedsCloudUpSync = needsCloudUpSync, psnhubr_AppID = entry.paqre_AppID };
                }
                NotificationHubGlobal.Instance.HideToast(entry.paqre_SourceMsgID);
                NotificationHubGlobal.Instance.PersistToDisk();
            }
            catch (Exception ex) { EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => entry, false)); }
        }

        /// <summary>
        /// First write wins: a work item with the same notification ID is kept and the new one is
        /// discarded with a warning. Persisting still happens in both cases.
        /// </summary>
        public void RecordMpnWorkItemAndSave(NotificationHubMpnWorkItemRecord entry)
        {
            try
            {
                NotificationHubMpnWorkItemRecord existing = null;
                if (!LocalMpnWorkItems.TryGetValue(entry.psnhubr_NotificationID, out existing))
                {
                    LocalMpnWorkItems[entry.psnhubr_NotificationID] = entry;
                }
                else
                {
                    log.WarnFormat("{0} work item already exists, not saving msgid {1}", MethodBase.GetCurrentMethod().Name, entry.psnhubr_NotificationID);
                }
                NotificationHubGlobal.Instance.PersistToDisk();
            }
            catch (Exception ex) { EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => entry, false)); }
        }

        /// <summary>
        /// Clears the upload flag on each stored item matching a given ID; unknown IDs are logged
        /// and skipped. Only one persist runs, after the whole loop. Items stay in the dictionary,
        /// and in this class they are removed only by grooming.
        /// </summary>
        internal void RecordMpnWorkItemsAsCompleteAndSave(List<NotificationHubMpnWorkItemRecord> workItems)
        {
            try
            {
                foreach (var entry in workItems)
                {
                    NotificationHubMpnWorkItemRecord existing = null;
                    if (LocalMpnWorkItems.TryGetValue(entry.psnhubr_NotificationID, out existing))
                    {
                        existing.psnhubr_NeedsCloudUpSync = false;
                    }
                    else
                    {
                        log.WarnFormat("{0} unable to find mpnWorkItem {1}", MethodBase.GetCurrentMethod().Name, entry.psnhubr_NotificationID);
                    }
                }
                NotificationHubGlobal.Instance.PersistToDisk();
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
        }
    }

    [Serializable]
    public class NotificationHubDismissalRecord : NotificationHubBaseRecord
    {
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) m_log = Logging.GetClassLogger(""); return m_log; } }

        /// <summary>
        /// Used for log output; returns an empty string if formatting throws.
        /// </summary>
        public override string ToString()
        {
            string ret = string.Empty;
            try
            {
                ret = string.Format("PSNHUBDISMISSAL {0} needsCloudUpSync:{1}", psnhubr_NotificationID, psnhubr_NeedsCloudUpSync);
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
            return ret;
        }
    }
}
