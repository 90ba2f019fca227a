/*
 * Pairs a topic's public settings with the private settings stored for it on a host, each
 * deep-cloned at construction. The constructor reads the host's channel settings container under a
 * named mutex and finds the private entry by topic ID. GetTopicMergedSettingsOptimized caches one
 * merged object per topic ID and host AppID in a static dictionary guarded by a lock.
 * ClearTopicMergedSettingsCache empties that cache, so the next request builds a new object from
 * current settings.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MessagesPCL;
using PAClientShared;

#endregion

namespace PAClientShared
{
    /// <summary>
    ///     These are intended to be "immutable". Create a new one if you need to modify it.
    /// </summary>
    [Serializable]
    public class TopicMergedSettings
    {
        private static IPALog m_log = null;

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

        public TopicPublicSettings PublicSettings;
        public TopicPrivateSettings PrivateSettings;

        public TopicMergedSettings(TopicPublicSettings pub, FendaDorHost host)
        {
            PublicSettings = (TopicPublicSettings)pub.DeepClone();
            using (new PaMutex(
                SharedSettingManager.ChannelSettingsContainerMutexName(host.AppID),
                PaConstants.Threading.MUTEX_MEDIUM_WAIT,
                true))
            {
                // Matches TopicID against the public ID after lowering both, so case is ignored,
                // and takes the first match found while enumerating the container.
                var c =
                    host.SoMgr.ChannelSettingsContainer.Values.Where(
                        qry => qry.TopicID.ToLower() == pub.ID.ToLower()).FirstOrDefault();
                if (c != null)
                {
                    PrivateSettings = (TopicPrivateSettings)c.PrivateSettings.DeepClone();
                }
                else
                {
                    // PrivateSettings stays null in this case, so callers of a merged object must
                    // be ready for a missing private half.
                    EH.StdLog("Could not load private settings for channel (normal for new channels)", log, 60000, null, false, 1, ReflectionHelper.PrintNameVal(() => pub.ID));
                }
            }
        }

        public string ID { get { return this.PublicSettings.ID; } }

        public override string ToString()
        {
            return String.Format("{0}\r\n\r\n{1}", this.PublicSettings.NullSafeToString(), this.PrivateSettings.NullSafeToString());
        }


        /// <summary>
        /// Cache key is channel ID and host AppID, for example "abc-app1". A hit returns the cached
        /// instance as it is, even if the channel object passed in now holds different public
        /// settings.
        /// </summary>
        internal static TopicMergedSettings GetTopicMergedSettingsOptimized(TopicPublicSettings channel, FendaDorHost host)
        {
            TopicMergedSettings cms = null;
            try
            {
                #region optimizations
                String updelsCK = GetCms_CacheKey(channel, host);
                Boolean foundInOptimizationsCache = false;
                lock (m_cache)
                {
                    foundInOptimizationsCache = m_cache.TryGetValue(updelsCK, out cms);
                    if (foundInOptimizationsCache) m_cacheHits++;
                }

                if (foundInOptimizationsCache)
                {
                    // Logs only when the running hit count is a multiple of 1000, for example on
                    // hits 1000 and 2000.
                    if (m_cacheHits % 1000 == 0)
                    {
                        log.InfoFormat("{0} got cache hit #{1}", (new StackFrame()).GetMethod().Name, m_cacheHits);
                    }
                }
                else
                {
                    cms = new TopicMergedSettings(channel, host);
                    lock (m_cache)
                    {
                        m_cache[updelsCK] = cms;
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }

            // An exception during construction leaves cms null; this is logged and null is
            // returned.
            if (cms == null) EH.StdLog("Should never have null", log, 70000, null, true);

            return cms;
        }


        internal static void ClearTopicMergedSettingsCache()
        {
            try
            {
                log.InfoFormat("{0} is clearing its cache", (new StackFrame()).GetMethod().Name);
                lock (m_cache)
                {
                    m_cache.Clear();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }


        /// <summary>
        /// Keys compare case-insensitively under current culture, so topic IDs that differ only in
        /// case share one entry.
        /// </summary>
        private static Dictionary<String, TopicMergedSettings> m_cache = new Dictionary<String, TopicMergedSettings>(StringComparer.CurrentCultureIgnoreCase);
        private static String GetCms_CacheKey(TopicPublicSettings channel, FendaDorHost host)
        {
            return String.Format("{0}-{1}", channel.ID, host.AppID);
        }
        /// <summary>
        /// Counts hits since the class was loaded. It is incremented under the cache lock and is
        /// not reset by ClearTopicMergedSettingsCache.
        /// </summary>
        private static long m_cacheHits = 0;
    }
}
