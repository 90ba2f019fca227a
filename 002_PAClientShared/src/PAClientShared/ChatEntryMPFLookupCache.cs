using System;
using System.Collections.Generic;





using System.Diagnostics;


using System.Linq;
using MessagesPCL;


namespace PAClientShared
{
    /// <summary>
    /// This class will cache MPF lookups in order to speed up the process of getting "the MPF name" or "the convo blsCtx"
    /// These values only change when the device sends a master publish announce. so if the cache remains current with 
    /// such shipments over the server socket, the cache need not plea with PACX Core for the data
    /// </summary>
    public class ChatEntryMPFLookupCache
    {
        private static IPALog m_log = null;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return (m_log); } }

        // This is the actual cache - THIS MUST MAINTAIN CURRENCY - SEE InvalidateMasterProfile()
        private static Dictionary<string, ChatEntryForJS> m_DeviceIdToMpfDetailsLookupCache = new Dictionary<string, ChatEntryForJS>(StringComparer.CurrentCultureIgnoreCase);

        #region Statxx
        /// <summary>
        /// Incremented outside any lock, so counts can drift under concurrent calls; treat them as
        /// approximate.
        /// </summary>
        public static long CacheHits = 0;
        public static long CacheMisses = 0;

        #endregion
        /// <summary>
        /// This method is intended to "wipe" the cache everytime we see a publish of master Profile Data - this can happen upon
        /// initial sign-on where we get the publish or any subsequent edits that the user does to their master profile data
        /// so, each time a master profile publish is sent to the badge, we'll "consider" it a cache wipe
        /// </summary>
        /// <param name="mpf"></param>
        public static void InvalidateMasterProfile(MasterProfileSettings mpf)
        {
            try
            {
                log.InfoFormat("{0} for {1}", new System.Diagnostics.StackFrame().GetMethod().Name, mpf);
                // All cache reads and writes take this lock because the dictionary is shared
                // static state.
                lock (m_DeviceIdToMpfDetailsLookupCache)
                {
                    // Every device profile listed under this master profile is evicted, so the
                    // next lookup for any of them misses and rebuilds from the peer cache. Ids not
                    // in the cache are skipped by Remove without error.
                    foreach(string devProfileId in mpf.MasterProfileDeviceProfiles.Select(qry => qry.DeviceProfileID))
                        m_DeviceIdToMpfDetailsLookupCache.Remove(devProfileId);                }
            }
            catch(Exception ex)
            {
                // Failures are logged and swallowed, so a throw here leaves stale entries for the
                // remaining devices of this profile.
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => mpf));
            }
        }

        public static void PopulateMPFDetails(MessagesPCL.MessageWithUserID msg, FendaDorHost host, ChatEntryForJS chatEntry)
        {
            try
            {
                // shouldn't happen, except in cases where a sync missed record goes awy - see comment in that code for that
                chatEntry.UserName = PaConstants.Client.UNNAMED;

                // get from our cache if available
                ChatEntryForJS cacheEntry = null;
                bool bFound;
                lock (m_DeviceIdToMpfDetailsLookupCache)
                {
                    // The lock is held only for the lookup; the back-end fetch below runs
                    // unlocked, so two callers missing together may both build and store an entry,
                    // the last write winning.
                    bFound = m_DeviceIdToMpfDetailsLookupCache.TryGetValue(msg.UserID, out cacheEntry);
                }
                if(bFound)
                {
                    CacheHits++;
                }
                else
                {
                    CacheMisses++;
                    // A null result means no profile is known for this device; nothing is cached,
                    // so the next call tries again.
                    var mpf = host.PeerCache.GetMasterProfileForDeviceID(msg.UserID);

                    // the cache will have the needed data for this iteration, if yea
                    // make a new record, populate it, and write it to the cache ahead of
                    // hooking it into the chatEntry that was passed in
                    if (mpf != null)
                    {
                        cacheEntry = new ChatEntryForJS();
                        cacheEntry.MasterProfileID = mpf.MasterProfileID;
                        cacheEntry.UserName = mpf.MasterProfileUserName;
                        //
                        // need to grab the thumbnail from PACX Core.
                        //
                        byte[] imageData = UserInterfaceShared.GetMPF_ImageBytesForDeviceProfileID(host, msg.UserID);
                        cacheEntry.ThumbnailPath = ClientShared.Instance.PlatformSpecificHandler.GetFilePathForThumbnail(imageData, true);
                        cacheEntry.avatarPath = ClientShared.Instance.PlatformSpecificHandler.GetFilePathForThumbnail(imageData, false);

                        lock (m_DeviceIdToMpfDetailsLookupCache)
                        {
                            // Stored only after every field is set, so readers never see a
                            // half-filled entry.
                            m_DeviceIdToMpfDetailsLookupCache[msg.UserID] = cacheEntry;
                        }
                    }
                }

                // this cache, straightaway, addresses the need to call repeatedly into back end to get this info
                // from the back end
                if (cacheEntry != null)
                {
                    // Fields are copied so the caller's entry does not share the cached object.
                    chatEntry.MasterProfileID = cacheEntry.MasterProfileID;
                    chatEntry.UserName = cacheEntry.UserName;
                    chatEntry.ThumbnailPath = cacheEntry.ThumbnailPath;
                    chatEntry.avatarPath = cacheEntry.avatarPath;
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves chatEntry with whatever was already assigned, at least the
                // placeholder name.
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(()=>host), ReflectionHelper.PrintNameVal(()=>msg));
            }
        }

        /// <summary>
        /// same as above method but works with the new container 
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="host"></param>
        /// <param name="chatEntry"></param>
        public static void PopulateMPFDetails(PaSqlMsgWithUserID msg, FendaDorHost host, ChatEntryForJS chatEntry)
        {
            try
            {
                // shouldn't happen, except in cases where a sync missed record goes awy - see comment in that code for that
                chatEntry.UserName = PaConstants.Client.UNNAMED;

                // get from our cache if available
                ChatEntryForJS cacheEntry = null;
                bool bFound;
                lock (m_DeviceIdToMpfDetailsLookupCache)
                {
                    bFound = m_DeviceIdToMpfDetailsLookupCache.TryGetValue(msg.DeviceProfileId, out cacheEntry);
                }
                if (bFound)
                {
                    CacheHits++;
                }
                else
                {
                    CacheMisses++;
                    // A null profile leaves the placeholder name and skips caching, so every later
                    // call for this device misses again.
                    var mpf = host.PeerCache.GetMasterProfileForDeviceID(msg.DeviceProfileId);

                    // the cache will have the needed data for this iteration, if yea
                    // make a new record, populate it, and write it to the cache ahead of
                    // hooking it into the chatEntry that was passed in
                    if (mpf != null)
                    {
                        cacheEntry = new ChatEntryForJS();
                        cacheEntry.MasterProfileID = mpf.MasterProfileID;
                        cacheEntry.UserName = mpf.MasterProfileUserName;
                        //
                        // need to grab the thumbnail from PACX Core.
                        //
                        byte[] imageData = UserInterfaceShared.GetMPF_ImageBytesForDeviceProfileID(host, msg.DeviceProfileId);
                        cacheEntry.ThumbnailPath = ClientShared.Instance.PlatformSpecificHandler.GetFilePathForThumbnail(imageData, true);
                        cacheEntry.avatarPath = ClientShared.Instance.PlatformSpecificHandler.GetFilePathForThumbnail(imageData, false);

                        lock (m_DeviceIdToMpfDetailsLookupCache)
                        {
                            // Indexer assignment overwrites any entry another caller stored
                            // meanwhile.
                            m_DeviceIdToMpfDetailsLookupCache[msg.DeviceProfileId] = cacheEntry;
                        }
                    }
                }

                // this cache, straightaway, addresses the need to call repeatedly into back end to get this info
                // from the back end
                if (cacheEntry != null)
                {
                    chatEntry.MasterProfileID = cacheEntry.MasterProfileID;
                    chatEntry.UserName = cacheEntry.UserName;
                    chatEntry.ThumbnailPath = cacheEntry.ThumbnailPath;
                    chatEntry.avatarPath = cacheEntry.avatarPath;
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => host), ReflectionHelper.PrintNameVal(() => msg));
            }
        }

    }
}
