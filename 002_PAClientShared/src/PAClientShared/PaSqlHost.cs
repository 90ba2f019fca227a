using MessagesPCL;
using SQLite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PAClientShared
{
    /// <summary>
    /// The circle's local SQLite message store, kept in this device's scratch pad file
    /// ({DeviceProfileID}.usp in the circle folder, see FendaDorConfig.UserScratchPad). Rows are
    /// copied in from the .pvm message files: a file is read again only when its size changed, and
    /// only the messages after the last one stored are added. Edits and deletes are applied to the
    /// message they name instead of being stored. The same file holds the read marks of UnreadHelper.
    /// </summary>
    public class PaSqlHost
    {
        FendaDorHost Host;
        SQLiteConnection m_db;

        private static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger("");
                }

                return m_log;
            }
        }
        static IPALog m_log = null;

        public PaSqlHost(FendaDorHost host)
        {
            try
            {
                Host = host;
                m_db = new SQLiteConnection(FendaDorConfig.UserScratchPad(Host.AppID), true);
                m_db.CreateTable<PaSqlMsgWithUserID>();
                m_db.CreateTable<PaSqlPvmInfo>();
                m_db.CreateTable<PaSqlUnreadInfo>();

                // Message files that arrived before this store was opened
                foreach (var pvmFile in Directory.GetFiles(Host.GetAppFolder(), "*" + PaConstants.DataFiles.PRIVATE_MESSAGE_FILE_EXT, SearchOption.AllDirectories))
                {
                    ImportPvmFile(pvmFile);
                }
            }
            catch (Exception ex)
            {
                var appID = host?.AppID;
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => appID, false));
            }
        }

        public void PrivateMessageFileArrived(string fileDownloadedFullPath)
        {
            try
            {
                ImportPvmFile(fileDownloadedFullPath);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => fileDownloadedFullPath, false));
            }
        }

        public List<ChatEntryForJS> GetMessagesFillOutMasterProfileDetails(PaSqlHost sql, string topicId, List<MessageTypes> msgTypes, ElapsedTimer et, string objectPath, string contextId, List<MessageSubTypes> msgSubTypes)
        {
            var entries = new List<ChatEntryForJS>();
            try
            {
                foreach (var row in sql.GetMessageRows(topicId, msgTypes, objectPath, contextId, msgSubTypes))
                {
                    entries.Add(ChatEntryForJS.FromDbMsgWithUserIdFillOutMasterProfileDetails(row, Host));
                }
                et.ElapsedMs(PaConstants.Time.LOG_IF_SLOWER_200_MS, "{0} topic {1} {2} entries", new StackFrame().GetMethod().Name, topicId, entries.Count);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => topicId, false), ReflectionHelper.PrintNameVal(() => objectPath, false), ReflectionHelper.PrintNameVal(() => contextId, false));
            }

            return entries;
        }

        public List<MessageWithUserID> GetMessagesWithUserIdForObjectContext(string topicID, List<MessageTypes> msgTypes, ElapsedTimer et, string objectPath, string contextId, List<MessageSubTypes> msgSubTypes)
        {
            var msgs = new List<MessageWithUserID>();
            try
            {
                foreach (var row in GetMessageRows(topicID, msgTypes, objectPath, contextId, msgSubTypes))
                {
                    var msg = row.ToMessageWithUserId();
                    msg.Deleted = row.Deleted;
                    msgs.Add(msg);
                }
                et.ElapsedMs(PaConstants.Time.LOG_IF_SLOWER_200_MS, "{0} topic {1} {2} messages", new StackFrame().GetMethod().Name, topicID, msgs.Count);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => topicID, false), ReflectionHelper.PrintNameVal(() => objectPath, false), ReflectionHelper.PrintNameVal(() => contextId, false));
            }

            return msgs;
        }

        #region Read marks (UnreadHelper)
        internal PaSqlUnreadInfo GetUnreadInfo(string scopeID)
        {
            lock (m_db)
            {
                return m_db.Find<PaSqlUnreadInfo>(scopeID);
            }
        }

        internal void SaveUnreadInfo(PaSqlUnreadInfo info)
        {
            lock (m_db)
            {
                m_db.InsertOrReplace(info);
            }
        }

        /// <summary>
        /// One entry per topic with stored chat messages: the main chat stream messages of other
        /// devices newer than the topic's read mark (all of them when it has none).
        /// </summary>
        internal List<UnreadCount> GetUnreadCountsPerTopic(string myDeviceProfileID)
        {
            var chatTypes = MessageWithUserID.ChatStreamRelatedMessageTypes;
            var docTypes = MessageWithUserID.DocCommentMessageTypes;
            var sql = "SELECT m.TopicID AS ScopeID, SUM(CASE WHEN m.MsgTimeUTC > IFNULL(u.LastReadCutoffUTC, 0) THEN 1 ELSE 0 END) AS MessagesUnread"
                    + " FROM PaSqlMsgWithUserID m LEFT JOIN PaSqlUnreadInfo u ON u.ScopeID = m.TopicID"
                    + " WHERE m.Deleted = 0 AND m.DeviceProfileId <> ? AND m.MsgType IN (" + Placeholders(chatTypes.Count) + ")"
                    + " AND NOT (IFNULL(m.ObjectPath, '') <> '' AND IFNULL(m.Context, '') <> '' AND m.MsgType IN (" + Placeholders(docTypes.Count) + "))"
                    + " GROUP BY m.TopicID";
            var args = new List<object> { myDeviceProfileID };
            args.AddRange(chatTypes.Select(t => (object)(int)t));
            args.AddRange(docTypes.Select(t => (object)(int)t));

            lock (m_db)
            {
                return m_db.Query<UnreadCount>(sql, args.ToArray());
            }
        }

        /// <summary>
        /// Comments of other devices in the given threads (message Context) newer than each
        /// thread's read mark.
        /// </summary>
        internal int GetUnreadCountForContexts(List<string> contextIds, string myDeviceProfileID)
        {
            var docTypes = MessageWithUserID.DocCommentMessageTypes;
            var sql = "SELECT COUNT(*) FROM PaSqlMsgWithUserID m LEFT JOIN PaSqlUnreadInfo u ON u.ScopeID = m.Context"
                    + " WHERE m.Context IN (" + Placeholders(contextIds.Count) + ") AND m.Deleted = 0 AND m.DeviceProfileId <> ?"
                    + " AND m.MsgType IN (" + Placeholders(docTypes.Count) + ") AND m.MsgTimeUTC > IFNULL(u.LastReadCutoffUTC, 0)";
            var args = new List<object>(contextIds);
            args.Add(myDeviceProfileID);
            args.AddRange(docTypes.Select(t => (object)(int)t));

            lock (m_db)
            {
                return m_db.ExecuteScalar<int>(sql, args.ToArray());
            }
        }
        #endregion

        /// <summary>
        /// Empty objectPath or contextId means no filter on that column, as does a null or empty
        /// type list. The topic's own message files are read first, so messages this device just
        /// saved are included.
        /// </summary>
        List<PaSqlMsgWithUserID> GetMessageRows(string topicId, List<MessageTypes> msgTypes, string objectPath, string contextId, List<MessageSubTypes> msgSubTypes)
        {
            var topicFolder = PaConverters.GetTopicOrCircleFolder(Host, topicId);
            if (Directory.Exists(topicFolder))
            {
                foreach (var pvmFile in Directory.GetFiles(topicFolder, "*" + PaConstants.DataFiles.PRIVATE_MESSAGE_FILE_EXT))
                {
                    ImportPvmFile(pvmFile);
                }
            }

            var sql = "SELECT * FROM PaSqlMsgWithUserID WHERE TopicID = ?";
            var args = new List<object> { topicId };
            if (msgTypes != null && msgTypes.Count > 0)
            {
                sql += " AND MsgType IN (" + Placeholders(msgTypes.Count) + ")";
                args.AddRange(msgTypes.Select(t => (object)(int)t));
            }
            if (msgSubTypes != null && msgSubTypes.Count > 0)
            {
                sql += " AND MsgSubType IN (" + Placeholders(msgSubTypes.Count) + ")";
                args.AddRange(msgSubTypes.Select(t => (object)(int)t));
            }
            if (objectPath.NotNullEmpty())
            {
                sql += " AND ObjectPath = ?";
                args.Add(objectPath);
            }
            if (contextId.NotNullEmpty())
            {
                sql += " AND Context = ?";
                args.Add(contextId);
            }
            sql += " ORDER BY MsgTimeUTC";

            List<PaSqlMsgWithUserID> rows;
            lock (m_db)
            {
                rows = m_db.Query<PaSqlMsgWithUserID>(sql, args.ToArray());
            }
            // Times are stored as ticks, which drop the kind
            foreach (var row in rows)
            {
                row.MsgTimeUTC = DateTime.SpecifyKind(row.MsgTimeUTC, DateTimeKind.Utc);
            }

            return rows;
        }

        /// <summary>
        /// Adds the messages after the file's stored read index. A file with no readable messages yet
        /// (no key or file record) is left unrecorded so it is read next time; a file that shrank
        /// below its read index was replaced, so its rows are read again from the start.
        /// </summary>
        void ImportPvmFile(string pvmFullPath)
        {
            // Size is taken before reading, so a message appended meanwhile is read next time
            long fileSize = new FileInfo(pvmFullPath).Length;
            lock (m_db)
            {
                var pvmInfo = m_db.Find<PaSqlPvmInfo>(pvmFullPath);
                if (pvmInfo != null && pvmInfo.PvmFileSize == fileSize)
                {
                    return;
                }

                List<SavedMessage> msgs;
                using (var rw = new RobustFileReaderWriter())
                {
                    msgs = rw.LoadMessagesFromFile(Host, pvmFullPath);
                }
                if (msgs.Count == 0)
                {
                    return;
                }

                var topicId = PaConverters.GetTopicIDFromFullPathUsingTopicsSubfolderName(pvmFullPath);
                var deviceProfileId = PaConverters.GetDeviceProfileIdFromPvmPath(pvmFullPath);
                int added = 0;
                m_db.RunInTransaction(() =>
                {
                    if (pvmInfo == null)
                    {
                        pvmInfo = new PaSqlPvmInfo { PvmPath = pvmFullPath, PvmReadIndex = -1 };
                    }
                    else if (pvmInfo.PvmReadIndex >= msgs.Count)
                    {
                        m_db.Execute("DELETE FROM PaSqlMsgWithUserID WHERE TopicID = ? AND DeviceProfileId = ?", topicId, deviceProfileId);
                        pvmInfo.PvmReadIndex = -1;
                    }

                    for (int i = pvmInfo.PvmReadIndex + 1; i < msgs.Count; i++)
                    {
                        var sm = msgs[i];
                        if (MessageWithUserID.IsEditDeleteMarkup(sm.MessageType))
                        {
                            // The edit or delete names the message it changes in its Context
                            if (sm.MessageType == (int)MessageTypes.MessageMarkupTextEdited)
                            {
                                m_db.Execute("UPDATE PaSqlMsgWithUserID SET MarkupText = ? WHERE MsgId = ?", sm.MarkupText, sm.Context);
                            }
                            else
                            {
                                m_db.Execute("UPDATE PaSqlMsgWithUserID SET Deleted = 1 WHERE MsgId = ?", sm.Context);
                            }
                        }
                        else if (PaSqlMsgWithUserID.IsPersistable(sm))
                        {
                            m_db.Insert(PaSqlMsgWithUserID.FromSavedMessage(sm, topicId, deviceProfileId));
                            added++;
                        }
                    }

                    pvmInfo.PvmReadIndex = msgs.Count - 1;
                    pvmInfo.PvmFileSize = fileSize;
                    m_db.InsertOrReplace(pvmInfo);
                });

                log.DebugFormat("{0} {1} messages added from {2}", new StackFrame().GetMethod().Name, added, pvmFullPath);
            }
        }

        static string Placeholders(int count)
        {
            return string.Join(",", Enumerable.Repeat("?", count));
        }
    }
}
