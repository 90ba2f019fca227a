/*
 * Lazily computes and caches the distinct device profile IDs of joined Android and iOS devices
 * across the master profiles of all hosts. The first call after construction, or after
 * ClearCacheAllMobileDevicesLocallyRegistered, walks every host and stores the result; later calls
 * return a fresh copy of the cached list. Both methods take the same lock, so a clear cannot
 * interleave with a build.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MessagesPCL;

namespace PAClientShared
{
    public class LocalMobileDeviceCache
    {
        private static IPALog m_log; private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }

        private object m_lock = new object();

        private List<string> m_AllMobileDevicesLocallyRegistered = null;
        /// <summary>
        /// Each caller receives a new list, so adding to or removing from it never reaches the
        /// cache or other callers. On an exception, the partial list built so far is returned and
        /// the cache stays null, so the next call tries again.
        /// </summary>
        public List<string> GetAllMobileDevicesLocallyRegistered()
        {
            var ret = new List<string>();
            try
            {
                lock (m_lock)
                {
                    if (m_AllMobileDevicesLocallyRegistered == null) 
                    {
                        // ToList takes a snapshot of the hosts, so the loop does not enumerate the
                        // live collection.
                        foreach (var host in ClientShared.Instance.FendaDors.Values.ToList())
                        {
                            foreach (var dpm in host.MasterProfile().MasterProfileDeviceProfiles)
                            {
                                if (dpm.DeviceJoinStatus == MemberJoinStatus.Member_Joined)
                                {
                                    if (dpm.Platform == DevicePlatform.PLATFORM_ANDROID || dpm.Platform == DevicePlatform.PLATFORM_IOS)
                                    {
                                        // The same device can appear under several hosts; Contains
                                        // keeps each ID once, at a linear cost per add.
                                        if (!ret.Contains(dpm.DeviceProfileID))
                                        { ret.Add(dpm.DeviceProfileID); }
                                    }
                                }
                            }
                        }

                        // The cache holds its own copy of ret, so changes the caller makes to
                        // the returned list do not alter the cache.
                        m_AllMobileDevicesLocallyRegistered = new List<string>(ret);  //save cache so that if needed again it's faster;
                        log.InfoFormat("{0} cache miss, calculated all local mobile devices, count {1}",new System.Diagnostics.StackFrame().GetMethod().Name, m_AllMobileDevicesLocallyRegistered.Count);
                    }
                    else
                    {
                        ret.AddRange(m_AllMobileDevicesLocallyRegistered);
                        log.InfoFormat("{0} cache hit, count {1}", new System.Diagnostics.StackFrame().GetMethod().Name, m_AllMobileDevicesLocallyRegistered.Count);
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
            return ret;
        }
        public void ClearCacheAllMobileDevicesLocallyRegistered()
        {
            try
            {
                log.Info(new System.Diagnostics.StackFrame().GetMethod().Name);
                lock (m_lock) { m_AllMobileDevicesLocallyRegistered = null; }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
        }
        //------------------------------
    }
}
