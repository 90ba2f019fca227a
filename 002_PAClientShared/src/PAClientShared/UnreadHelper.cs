using MessagesPCL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PAClientShared
{
    /// <summary>
    /// Read marks of this device: per scope (a topic, or a document comment thread given by the
    /// comments' Context) the time up to which its messages have been read. They are kept as
    /// PaSqlUnreadInfo rows in the circle's scratch pad file, the database PaSqlHost opens, so
    /// nothing can be read or counted until the host's PaSql exists. Messages this device wrote
    /// never count as unread.
    /// </summary>
    public class UnreadHelper
    {
        FendaDorHost Host;
        string m_userScratchPad;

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

        public UnreadHelper(string userScratchPadFolder, FendaDorHost host)
        {
            Host = host;
            m_userScratchPad = userScratchPadFolder;
        }

        public IEnumerable<UnreadCount> UnreadCounts
        {
            get
            {
                var counts = new List<UnreadCount>();
                try
                {
                    if (Host.PaSql != null)
                    {
                        counts = Host.PaSql.GetUnreadCountsPerTopic(FendaDorConfig.DeviceProfileID);
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => m_userScratchPad, false));
                }

                return counts;
            }
        }

        public int GetUnreadCountForCircle()
        {
            return UnreadCounts.Sum(uc => uc.MessagesUnread);
        }

        public UnreadCount GetUnreadCountForDocumentComments(List<string> commentThreads)
        {
            var uc = new UnreadCount();
            if (Host.PaSql != null && commentThreads.Count > 0)
            {
                uc.MessagesUnread = Host.PaSql.GetUnreadCountForContexts(commentThreads, FendaDorConfig.DeviceProfileID);
            }

            return uc;
        }

        /// <summary>
        /// MinValue when the scope was never marked read.
        /// </summary>
        public DateTime GetLastReadTime(string scopeID)
        {
            var lastRead = DateTime.MinValue;
            var info = Host.PaSql?.GetUnreadInfo(scopeID);
            if (info != null)
            {
                lastRead = DateTime.SpecifyKind(info.LastReadCutoffUTC, DateTimeKind.Utc);
            }

            return lastRead;
        }

        public void SetLastReadTime(string scopeID, DateTime lastReadTime, MessageSubTypes scopeSubType)
        {
            Host.PaSql.SaveUnreadInfo(new PaSqlUnreadInfo { ScopeID = scopeID, ScopeMessageSubType = (int)scopeSubType, LastReadCutoffUTC = lastReadTime });
        }
    }
}
