/*
 * Holds a per-topic cache of chat entries, saved as JSON to a system file named for the topic.
 */
using MessagesPCL;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PAClientShared
{
    public class TopicMsgCacheLocalDb : BasePersistedJson
    {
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

        static string TOPIC_MSG_LOCAL_CACHE_FILE_NAME = "topic_msg_cache";

        public static string GetFilePath(FendaDorHost host, string topicID)
        {
            // Example: topic ID "t1" gives the file name "topic_msg_cache-t1", placed by
            // GetLocalSysFilePathStatic.
            var filePath = PaConverters.GetLocalSysFilePathStatic(string.Format("{0}-{1}", TOPIC_MSG_LOCAL_CACHE_FILE_NAME, topicID), host);

            return filePath;
        }
        public List<ChatEntryForJS> CachedChatEntryForJS = new List<ChatEntryForJS>();
    }
}
