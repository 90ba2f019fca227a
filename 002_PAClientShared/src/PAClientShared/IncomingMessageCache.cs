/*
 * Keeps the messages that arrive over the network for one device profile and merges them with
 * messages stored in files, tracking which message IDs have already been handed out. Network
 * messages come in through AddNetworkMessageToPeerCache. GetMessagesForChannelId returns a
 * channel's messages from both sources, filtered by object-path and context patterns and collapsed
 * with SavedMessageComparer. GetPrevUnseenMessages reads a PVM file, drops entries up to the read
 * index held by the host's PvmTracker, returns only IDs not yet seen, then moves that read index
 * to the file's last entry. The network list and the seen-ID set are shared state, and both are
 * guarded by locking the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MessagesPCL;

namespace PAClientShared
{
    public class IncomingMessageCache
    {
        private static IPALog m_log;
        private static IPALog log
        {
            get { if (m_log == null) { m_log = Logging.GetClassLogger(""); }
                return m_log;
            }
        }

        /// <summary>
        /// Used for the master profile lookup in ToString, for file loads and for the PvmTracker
        /// read index; the parameterless constructor leaves it unset, as it does the list and set
        /// below.
        /// </summary>
        private FendaDorHost Host;  // so we can get the master profile info

        public bool Online { get; set; }

        public string DeviceProfileID { get; private set; }
        /// <summary>
        /// A random GUID per instance, used only in log output to tell instances apart.
        /// </summary>
        private string InstanceID = String.Empty;

        /// <summary>
        /// Network messages in arrival order, never removed here; locking this list also guards
        /// m_seenInMsgFileAndNetwork.
        /// </summary>
        private List<SavedMessage> m_NetworkIncomingCache;
        // use hashset so messages returned get flagged so we know we have seen them in file and network, duplicates remain! have to filter by msg id
        private HashSet<string> m_seenInMsgFileAndNetwork;


        /// <summary>
        /// Decides which messages Distinct treats as duplicates in GetMessagesForChannelId.
        /// </summary>
        private SavedMessageComparer m_comparer = new SavedMessageComparer();

        public IncomingMessageCache()    
        {
            
        }
        public IncomingMessageCache(FendaDorHost host, string deviceProfileID)
        {
            Host = host;
            InstanceID = Guid.NewGuid().ToString();
            log.DebugFormat("Created new {0} deviceProfileID:{1} IID {2}", new StackFrame().GetMethod().Name, deviceProfileID, InstanceID);
            DeviceProfileID = deviceProfileID;

            m_NetworkIncomingCache = new List<SavedMessage>();
            m_seenInMsgFileAndNetwork = new HashSet<string>();
        }



        /// <summary>
        /// Returns the master profile's display name when the host's peer cache knows this device
        /// profile, otherwise the raw DeviceProfileID.
        /// </summary>
        public override string ToString()
        {
            string mpName = DeviceProfileID;
            MasterProfileSettings mp = Host.PeerCache.GetMasterProfileForDeviceID(DeviceProfileID);
            if(mp!=null)
            {
                mpName = mp.MasterProfileDisplayName;
            }
            return mpName;
        }

        public List<SavedMessage> GetMessagesForChannelId(string channelID, string objectPathRegEx, string contextRegex, FendaDorHost host, bool skipRegex = false)
        {

            // An empty pattern is replaced with REGEX_MATCH_ONLY_EMPTY_STRING rather than left
            // empty, since an empty Regex matches every input.
            if (string.IsNullOrEmpty(objectPathRegEx))
            {
                objectPathRegEx = FendaDorHost.REGEX_MATCH_ONLY_EMPTY_STRING;
            }

            if (string.IsNullOrEmpty(contextRegex))
            {
                contextRegex = FendaDorHost.REGEX_MATCH_ONLY_EMPTY_STRING;
            }

            Regex rObject = new Regex(objectPathRegEx);
            Regex rContext = new Regex(contextRegex);

            var matchingMessages = new List<SavedMessage>();

            lock (m_NetworkIncomingCache)
            {
                foreach (SavedMessage m in m_NetworkIncomingCache)
                {
                    // Topic comparison ignores case; file messages below are loaded by passing
                    // channelID and are not topic-checked here.
                    if (m.TopicID.EqualsInsensitive(channelID))
                    {
                        // With skipRegex every message on the channel is taken, including those
                        // with a null Context; otherwise a null Context always excludes the
                        // message.
                        if (skipRegex)
                        {
                            matchingMessages.Add(m);
                        }
                        else if (rObject.IsMatch(m.ObjectPath) && m.Context != null && rContext.IsMatch(m.Context))
                        {
                            matchingMessages.Add(m);
                        }

                    }
                }
            }
            // The file is read outside the lock, so network messages added during the read are not
            // part of this result.
            using (var myStorage = new RobustFileReaderWriter())
            {
                var pvmMessages = myStorage.LoadMessagesFromFile(Host, channelID, DeviceProfileID);
                foreach (SavedMessage m in pvmMessages)
                {
                    if (skipRegex)
                    {
                        matchingMessages.Add(m);
                    }
                    else if (rObject.IsMatch(m.ObjectPath) && m.Context != null && rContext.IsMatch(m.Context))
                    {
                        matchingMessages.Add(m);
                    }
                }
            }

            lock (m_NetworkIncomingCache)
            {
                // Only messages that pass the topic check and both patterns are marked seen, even
                // when skipRegex let others into the result; marked IDs are then skipped by
                // GetPrevUnseenMessages.
                foreach (SavedMessage m in matchingMessages)
                {
                    if (m.TopicID.EqualsInsensitive(channelID) && rObject.IsMatch(m.ObjectPath) && m.Context != null && rContext.IsMatch(m.Context))
                    {
                        m_seenInMsgFileAndNetwork.Add(m.MsgID);
                    }
                }
            }
            // Enumerable.Distinct keeps the first of each equal group, and network messages were
            // added first, so the network copy wins over a file copy.
            var distinct = matchingMessages.Distinct(m_comparer);
            return distinct.ToList();
        }

        /// <summary>
        /// Appends without any duplicate-ID check; duplicates are collapsed later by the comparer
        /// or the seen set.
        /// </summary>
        public void AddNetworkMessageToPeerCache(SavedMessage sm)
        {
            lock (m_NetworkIncomingCache)
            {
                m_NetworkIncomingCache.Add(sm);
            }
            
        }

        /// <summary>
        /// Example: a file of 10 messages with a stored read index of 3 yields entries 4 to 9,
        /// minus any whose ID arrived over the network or was returned before, and the read index
        /// is then set to 9. Any exception is logged and whatever was collected so far is returned.
        /// </summary>
        public List<SavedMessage> GetPrevUnseenMessages(string pvmFullPath)
        {
            List<SavedMessage> result = new List<SavedMessage>();
            try
            {
                List<SavedMessage> pvmMessages = new List<SavedMessage>();
                // The write time is taken before loading, so the time recorded with the read index
                // is never later than the contents that were read.
                DateTime latestWriteTimeUtc = (new FileInfo(pvmFullPath)).LastWriteTimeUtc;
                int pvmCountAll;
                using (var myStorage = new RobustFileReaderWriter())
                {
                    pvmMessages = myStorage.LoadMessagesFromFile(Host, pvmFullPath);
                }
                // An empty file gives a count of 0, so the read index recorded below is -1.
                pvmCountAll = pvmMessages.Count;
                lock (m_NetworkIncomingCache)
                {
                    // create duplicate predicated on both having been seen
                    foreach (var v in m_NetworkIncomingCache)
                    {
                        // Marking every network ID as seen first means a file message that was
                        // also received over the network is not returned as new.
                        m_seenInMsgFileAndNetwork.Add(v.MsgID);
                    }
                }

                // remove any messages which precede the cached pvmtracker read index, asume
                // they are from the PVM
                RemoveAlreadySeenMessages(pvmFullPath, pvmMessages);

                lock (m_NetworkIncomingCache)
                {
                    foreach (var v in pvmMessages)
                    {
                        if (!m_seenInMsgFileAndNetwork.Contains(v.MsgID) )
                        {
                            result.Add(v);
                            // Adding the ID here also drops any later copy of the same ID within
                            // this file.
                            m_seenInMsgFileAndNetwork.Add(v.MsgID);
                        }
                        
                    }
                }

                // regardless of how many we took, update our read index to the latest, prior to this call
                Host.PvmTracker.RecordPvmReadIndex(pvmFullPath, pvmCountAll-1, latestWriteTimeUtc, PvmTrackerType.PvmProcessedForNewEvents);
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e, 
                    ReflectionHelper.PrintNameVal(() => DeviceProfileID),
                    ReflectionHelper.PrintNameVal(() => InstanceID));
            }
            return result;
        }

        /// <summary>
        /// Removes, in place, every entry up to and including the stored read index. An index of 0
        /// or below removes nothing; an index of 3 on ten entries removes four. An index at or past
        /// the list end is logged and the list is left whole.
        /// </summary>
        private void RemoveAlreadySeenMessages(string pvmFullPath, List<SavedMessage> msgsFromPVM)
        {
            int msgCount = 0;
            try
            {
                msgCount = msgsFromPVM.Count;
                int knownIndex = Host.PvmTracker.GetPvmReadIndex(pvmFullPath,
                    PvmTrackerType.PvmProcessedForNewEvents);
                if (knownIndex > 0)
                {
                    if(knownIndex >= msgsFromPVM.Count)
                    {
                        EH.StdLog("Cached pvmTracker read index is outside list size, should not happen",
                            log, 70000, null, true, 5,
                            ReflectionHelper.PrintNameVal(()=>pvmFullPath));
                        return;
                    }
                    msgsFromPVM.RemoveRange(0, knownIndex + 1);

                }
            } // end try
            catch (Exception e)
            {
                EH.StdLogException(log, e,
                    ReflectionHelper.PrintNameVal(() => msgCount), 
                    ReflectionHelper.PrintNameVal(()=>pvmFullPath));
            }
        }

       

    } // end class
} // end namespace
