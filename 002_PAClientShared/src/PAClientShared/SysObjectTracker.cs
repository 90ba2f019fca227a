using MessagesPCL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PAClientShared
{
    /// <summary>
    /// Persisted JSON state for the PVM trackers. Both dictionaries key on current-culture,
    /// case-insensitive strings.
    /// </summary>
    public class SysObjectTrackerLocalDb : BasePersistedJson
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
        static string SYSOBJECTTRACKER_FILE_NAME = "sysobjtracker.stat";

        public Dictionary<string, SysObjectTrackerInfo> PvmReadIndexInfo = new Dictionary<string, SysObjectTrackerInfo>(StringComparer.CurrentCultureIgnoreCase);
        public Dictionary<string, SysObjectTrackerInfo> PvmLuceneProcessedIndex = new Dictionary<string, SysObjectTrackerInfo>(StringComparer.CurrentCultureIgnoreCase);
        //Incremented whenever the schema of the index has changed.
        //Intself destructive (rebuilding of index) if it has changed. Set the index to the new
        //value when the index has been rebuilt.
        public static int SysObjectLuceneIndexVersionCurrent = 16;
        /// <summary>
        /// The field initializer supplies 1 when the JSON lacks this value. A freshly created db is
        /// also saved with 1, so the next start that loads it clears the Lucene tracker once.
        /// </summary>
        public int SysObjectLuceneProcessedVersionStored = 1; //If update on last index scan was run on this version of system

        public static string GetFilePath(FendaDorHost host)
        {
            var filePath = PaConverters.GetLocalSysFilePathStatic(SYSOBJECTTRACKER_FILE_NAME, host);

            return filePath;
        }
    }
    /// <summary>
    /// HighestIndexProcessed defaults to 0, the same value GetPvmReadIndex reports for unknown
    /// keys.
    /// </summary>
    public class SysObjectTrackerInfo
    {
        public DateTime LastModTimeUTC = DateTime.MinValue;
        public int HighestIndexProcessed;
        public bool HasBeenProcessed;
    }

    public class SysObjectTrackerHost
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
        /// Loads the tracker db, or starts an empty one. The version check and the rebuild flag
        /// check run only when the file already exists. Exceptions are logged and not rethrown.
        /// </summary>
        public SysObjectTrackerHost(FendaDorHost host)
        {
            try
            {
                Host = host;
                m_InstanceMutexName = string.Format("{0}-{1}", Host.AppID, GetType().Name);

                var jsonPath = SysObjectTrackerLocalDb.GetFilePath(Host);
                SysObjectTrackerDb = new SysObjectTrackerLocalDb();

                if (File.Exists(jsonPath))
                {
                    AttemptDeserialize(jsonPath);

                    //If the index version has changed then it needs to completely be rebuilt. The following code will
                    //clear the index and reset the
                    //index scheme version that has been processed in  the past
                    if (SysObjectTrackerLocalDb.SysObjectLuceneIndexVersionCurrent > SysObjectTrackerDb.SysObjectLuceneProcessedVersionStored)
                    {
                        log.InfoFormat("{0} IMPORTANT index version has changed from {1} to {2}, index will be rebuilt.", new StackFrame().GetMethod().Name, SysObjectTrackerDb.SysObjectLuceneProcessedVersionStored, SysObjectTrackerLocalDb.SysObjectLuceneIndexVersionCurrent);

                        // Only the Lucene tracker is cleared. The new-events read indexes are
                        // kept.
                        SysObjectTrackerDb.PvmLuceneProcessedIndex.Clear();
                        // The new version is held in memory only. It is written out by the next
                        // Save.
                        SysObjectTrackerDb.SysObjectLuceneProcessedVersionStored = SysObjectTrackerLocalDb.SysObjectLuceneIndexVersionCurrent;
                    }

                    // Honours the per-circle RebuildPaIndex flag on top of the schema version
                    // check.
                    SeeIfIndexNeedsRebuild();
                }
                // Set last because AttemptDeserialize replaces the db object, which would discard
                // a path set earlier.
                SysObjectTrackerDb.SetJsonFilePath(jsonPath);
            }
            catch (Exception ex)
            {
                var appID = host?.AppID;
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => appID, false) });
            }
        }

        /// <summary>
        /// Holds the settings mutex so that clearing the flag and saving the settings cannot
        /// interleave with other settings writers. The tracker itself is cleared only in memory
        /// here.
        /// </summary>
        private void SeeIfIndexNeedsRebuild()
        {
            try
            {
                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    var circle = FendaDorConfig.GetCircleConfigFromAppID(Host.AppID);
                    if (circle != null && circle.RebuildPaIndex)
                    {
                        SysObjectTrackerDb.PvmLuceneProcessedIndex.Clear();
                        circle.RebuildPaIndex = false;
                        FendaDorConfig.Settings.Save();
                        
                        log.InfoFormat("{0} needs index rebuild circle:{1}", new StackFrame().GetMethod().Name, Host.AppID);
                    }
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
        }

        /// <summary>
        /// A corrupt file, or one holding JSON null, leaves an empty db in place instead of failing
        /// the constructor.
        /// </summary>
        private void AttemptDeserialize(string jsonPath)
        {
            try
            {
                SysObjectTrackerDb = JsonConvert.DeserializeObject<SysObjectTrackerLocalDb>(File.ReadAllText(jsonPath));
            }
            catch (Exception ex)
            {
                EH.StdLog("SysObjectTrackerDb deser failed - investigate why this is happening. Saw it on iPhone bad deser. Starting new SysObjectTrackerDb", log, 70000, ex, true, null, new object[] { ReflectionHelper.PrintNameVal(() => jsonPath, false) });
            }

            if (SysObjectTrackerDb == null)
            {
                SysObjectTrackerDb = new SysObjectTrackerLocalDb();
            }
        }

        /// <summary>
        /// When we find a new PVM file we will record it here to see if it's been processed before so we can detect the 
        /// difference between a new file and known file
        /// </summary>
        /// <param name="uniqueKeyForIndexing">if you're asking a question on a PVM file, use its full path, if you are asking a question on a non Pvm file sush as teh PVM tracker
        /// file, then this can be some other unique key - such as the SO Path or ID for teh key instead.</param>
        /// <returns></returns>
        public SysObjectTrackerInfo GetSysObjectTrackerInfo(string uniqueKeyForIndexing, PvmTrackerType trackerType)
        {
            SysObjectTrackerInfo recordFound = null;
            using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
            {
                GetDictionary(trackerType).TryGetValue(uniqueKeyForIndexing, out recordFound);
            }

            return recordFound;
        }

        /// <summary>
        /// Returns 0 when the path has no record.
        /// </summary>
        public int GetPvmReadIndex(string pvmFullPath, PvmTrackerType tracker)
        {
            var highestIndex = 0;

            SysObjectTrackerInfo recordFound = null;
            using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
            {
                if (GetDictionary(tracker).TryGetValue(pvmFullPath, out recordFound))
                {
                    highestIndex = recordFound.HighestIndexProcessed;
                }
            }

            return highestIndex;
        }

        /// <summary>
        /// Marks the index as being processed in the little watcher events db that keeps track of files on disk we have observed as being processed
        /// </summary>
        /// <param name="pvmFullPath">Full path to the source file that has been indexed</param>
        /// <param name="newHighestIndexRead">The new index that was read as the last</param>
        /// <param name="lastModUTC">Used as a double verification file has been processed yet</param>
        /// <returns></returns>
        public bool RecordPvmReadIndex(string pvmFullPath, Int32 newHighestIndexRead, DateTime lastModUTC, PvmTrackerType tracker)
        {
            // A lower index than the stored one is logged but still written, so a restore or
            // rebuild can move it back. The whole db is saved under the lock on every call. False
            // only on an exception.
            var success = false;
            try
            {
                SysObjectTrackerInfo trackingInfo;
                var dictionary = GetDictionary(tracker);

                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    if (dictionary.TryGetValue(pvmFullPath, out trackingInfo))
                    {
                        if (trackingInfo.HighestIndexProcessed > newHighestIndexRead)
                        {
                            long oldIndex = trackingInfo.HighestIndexProcessed;
                            EH.StdLog("Attempting to record a new lower index, should not happen", log, 70000, null, true, 5, ReflectionHelper.PrintNameVal(() => oldIndex, false), ReflectionHelper.PrintNameVal(() => newHighestIndexRead, false), ReflectionHelper.PrintNameVal(() => tracker, false), ReflectionHelper.PrintNameVal(() => pvmFullPath, false));
                            //This is kept here as a useful sanity check to see when the index regresses back,
                            //e.g, during restore of a back up or in event rebuilding/changing sources of index
                        }
                    }
                    else
                    {
                        trackingInfo = new SysObjectTrackerInfo();
                    }

                    trackingInfo.LastModTimeUTC = lastModUTC;
                    trackingInfo.HighestIndexProcessed = newHighestIndexRead;
                    // HasBeenProcessed is left as it was. Only the time and the index are
                    // replaced.
                    dictionary[pvmFullPath] = trackingInfo;

                    SysObjectTrackerDb.Save();
                }

                success = true;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => newHighestIndexRead, false), ReflectionHelper.PrintNameVal(() => pvmFullPath, false) });
            }

            return success;
        }

        /// <summary>
        /// Any tracker type other than PvmProcessedForNewEvents maps to the Lucene dictionary.
        /// </summary>
        private Dictionary<string, SysObjectTrackerInfo> GetDictionary(PvmTrackerType tracker)
        {
            if (tracker == PvmTrackerType.PvmProcessedForNewEvents)
            {
                return SysObjectTrackerDb.PvmReadIndexInfo;
            }
            else
            {
                return SysObjectTrackerDb.PvmLuceneProcessedIndex;
            }
        }

        /// <summary>
        /// Changes stay in memory until the next Save, unless saveNow is true.
        /// </summary>
        internal void RecordPvmTracker(string key, SysObjectTrackerInfo trackingInfo, PvmTrackerType tracker, bool saveNow = false)
        {
            try
            {
                if (tracker == PvmTrackerType.PvmProcessedForNewEvents)
                {
                    SysObjectTrackerDb.PvmReadIndexInfo[key] = trackingInfo;
                }
                else
                {
                    SysObjectTrackerDb.PvmLuceneProcessedIndex[key] = trackingInfo;
                }

                if (saveNow)
                {
                    SysObjectTrackerDb.Save();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => saveNow, false), ReflectionHelper.PrintNameVal(() => key, false) });
            }
        }

        /// <summary>
        /// Clears one tracker and persists the result immediately, under the instance mutex.
        /// </summary>
        internal void ClearAll(PvmTrackerType trackerType)
        {
            try
            {
                using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                {
                    if (trackerType == PvmTrackerType.PvmProcessedForNewEvents)
                    {
                        SysObjectTrackerDb.PvmReadIndexInfo.Clear();
                    }
                    else
                    {
                        SysObjectTrackerDb.PvmLuceneProcessedIndex.Clear();
                    }
                    SysObjectTrackerDb.Save();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => trackerType, false) });
            }
        }

        public SysObjectTrackerLocalDb SysObjectTrackerDb;
        /// <summary>
        /// Static and overwritten by each constructor, so all instances lock on the name built by
        /// the latest one. For example, AppID "abc" gives "abc-SysObjectTrackerHost".
        /// </summary>
        static string m_InstanceMutexName = string.Empty;
    }
}
