/*
 * Finds which PA groups of the host's circle list a given profile as a member, scanning a copy of
 * the circle's group table that SoMgr provides.
 */
using MessagesPCL;
using System;
using System.Collections.Generic;

namespace PAClientShared
{
    public class PaGroupMgr
    {
        FendaDorHost Host;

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

        /// <summary>
        /// Static, so every construction overwrites the name seen by all instances.
        /// </summary>
        public static string m_InstanceMutexName = string.Empty;
        public PaGroupMgr(FendaDorHost host)
        {
            Host = host;
            // Example: AppID "c1" gives "c1-PaGroupMgr".
            m_InstanceMutexName = string.Format("{0}-{1}", Host.AppID, GetType().Name);
        }

        /// <summary>
        /// A group ID is added once per matching member entry, so repeated entries give duplicates.
        /// After an exception the IDs collected so far are returned.
        /// </summary>
        public List<string> GetGroupIdsByMasterProfileId(string masterProfileId)
        {
            List<string> retVal = new List<string>();

            try
            {
                var cirPaGroup = Host.SoMgr.GetCirclePaGroupCopy();
                foreach (var key in cirPaGroup.Keys)
                {
                    foreach(var profileId in cirPaGroup[key].PaGroupMembers)
                    {
                        if (profileId.EqualsInsensitive(masterProfileId))
                        {
                            retVal.Add(key);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e, new object[] { ReflectionHelper.PrintNameVal(() => masterProfileId, false) });
            }

            return retVal;
        }
    }
}
