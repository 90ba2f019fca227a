using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using MessagesPCL;
using static MessagesPCL.SyncRelated;

using NorneVio;

using static PAClientShared.ClientShared;
using Newtonsoft.Json;
using static PAClientShared.ReflectionHelper;

namespace NorneVio
{
    /// <summary>
    /// All state is tied to the one host given to the constructor: its AppID names the mutexes, its
    /// folders hold the FMAPs and cache files, and its CloudFS performs every list, upload and
    /// download. Many members catch and log their own exceptions and hand back a default (false,
    /// null, empty string or empty list), while several of the lookup helpers near the end let
    /// exceptions reach the caller.
    /// </summary>
    public class FileMapManager
    {
        /// <summary>
        /// Used as the repeating period by Start and DoFileSyncSoon, so after any early firing the
        /// timer returns to one pass every 900,000 ms.
        /// </summary>
        const int MAIN_TIMER_INTERVAL = 15 * 60 * 1000;// 15 minutes, primarily circle-change-driven
        const int MAIN_TIMER_STARTUP_INTERVAL = 5 * 1000; // 5 seconds after program launch
        /// <summary>
        /// AdjustFireTimerIntervalToCompensateForPVMTriggeredSyncRequests starts from this value
        /// and lengthens it only for .pvm saves made soon after a pass.
        /// </summary>
        const int MAIN_TIMER_FIRE_SOON_INTERVAL = 2 * 1000; // 2 seconds after change to files that non-administrators might own. For example if my vote is saved locally,
        // make sure it goes up in a reasonable time.
        private FendaDorHost Host;

        /// <summary>
        /// Set by Stop and cleared by Start. The long loops (upload lists, FMAP job uploads, SYS
        /// listing, graph walks, on-demand queue) test it between items, so a pass winds down after
        /// the item in hand rather than mid-file.
        /// </summary>
        bool m_Stopped;
        /// <summary>
        /// False while FileSyncRoutine is doing work under the sync mutex and true once a pass
        /// completes. It starts false and is set true only at the end of a pass, so OnDemandSync
        /// waits its full 30 seconds if no pass has completed yet.
        /// </summary>
        bool m_Idle;

        /// <summary>
        /// Created on the first Start; its callback MainTimerRoutine runs on a thread-pool thread,
        /// so a pass may overlap with calls made on other threads.
        /// </summary>
        System.Threading.Timer m_MainTimer;
        /// <summary>
        /// Becomes true only when Initialize has loaded every FMAP and the status caches without
        /// throwing.
        /// </summary>
        internal bool IsReady;

        /// <summary>
        /// Set by RenameCircleFile so the next UploadMyFiles calls Host.BroadcastFileSyncNow even
        /// when only .pvm files, or nothing, were uploaded; UploadMyFiles resets it.
        /// </summary>
        public bool ForceBroadcastNow = false;

        /// <summary>
        /// Any FMAP whose FormatRevision is below this adds no records in
        /// UpdateGlobalFmapSingleFile and is not walked by DownloadProcessSinglePeerFmapGraph.
        /// </summary>
        public static int MIN_FORMAT_VERSION = 5; // 5 added timestamp for when to be considered upgraded
        /// <summary>
        /// Stamped on a brand-new FMAP created by GetMyFileMapForTopicIDSafe.
        /// </summary>
        public static int CURRENT_FORMAT_VERSION = 5; // 5 added timestamp for when to be considered upgraded

        const string FMAP_GRAPH_SYNCED_FILE = "peer-file-map-graph-stat"; // string to facilitate balance between
                                                                          // Junk files being added and decent speed on every launch. We cache entries by cloud FMAP name, and
                                                                          // when the FMAP name differs from the value we cache, we have to download the graph and iterate each
                                                                          // file in the FMAP to see if it is already here. If no issues, we write to the side to this FMAP
                                                                          // in order to speed up future connections
        const string CLOUD_FILE_LOCAL_MD5_FILE = "cloudfile.stat"; // we periodically cache cloud md5 per file since the md5 doesnt change initiating 15 file MD5 checks
                                                                   // on launch saves ~100ms

        internal FileMapManager(FendaDorHost host)
        {
            // Host must be assigned before Initialize, which builds the mutex name from Host.AppID
            // and scans the host's folders.
            log.InfoFormat("{0}-ctor for host {1}", MethodBase.GetCurrentMethod().Name, host.AppID);
            Host = host;
            Initialize();
        }

        /// <summary>
        /// Startup order: build the mutex name, hook SyncInfo change events, migrate and load every
        /// FMAP under the FMAP mutex, then read the two status caches. Any exception is logged and
        /// leaves IsReady false; records already loaded stay in GlobalFileRecordList.
        /// </summary>
        void Initialize()
        {
            string localfMapPath = string.Empty;
            try
            {
                // Every lock on the FMAP files and GlobalFileRecordList uses this name; for AppID
                // "abc" it is "abc-FMM", and GetFileSyncMutexName appends "FileSyncRoutine" to it
                // for the separate sync lock.
                MutexForFileMapMgr = string.Format("{0}-FMM", Host.AppID);
                // Any change to SyncInfo.SyncState is forwarded to listeners through
                // SyncStateChanged_EventHandler and FireSyncStatusChanged.
                SyncInfo.SyncStateChangedEvent += SyncStateChanged_EventHandler;
                // FileSyncRoutine clears this flag when a pass begins.
                SyncInfo.SyncState |= FileSyncState.FILE_SYNC_STATE_NOT_STARTED;

                using (var myMutex = new PaMutex(MutexForFileMapMgr, PaConstants.Threading.MUTEX_SHORT_WAIT))
                {
                    var fmapFullPaths = GetFileMapsFullPath();
                    foreach (string fmapFullPath in fmapFullPaths)
                    {
                        // Migration must come before loading: UpdateGlobalFmapSingleFile skips
                        // FMAPs below MIN_FORMAT_VERSION, so this device's FMAP still at revision
                        // 4 would add no records unless MigrateToV5 first rewrote it at revision
                        // 5.
                        HandleFormatMigration(fmapFullPath);
                        UpdateGlobalFmapSingleFile(fmapFullPath);
                    }
                    log.InfoFormat("FMM-Init complete, {0} records", GlobalFileRecordList.Count);
                }
                // Load only, no save. The dictionaries read here let NeedToSyncThisFmap and
                // NeedToSyncThisCloudFile skip whole peer graphs and file hashing on the first
                // pass after launch.
                ManageFMapStatusInfo(true, false);
                // Not reached if anything above throws, so a failed start leaves IsReady false.
                IsReady = true;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, PrintNameVal(() => localfMapPath));
            }
            return;
        }

        /// <summary>
        /// Reads and/or writes the two persisted caches in one lock on m_lockObjForTwoDictionaries.
        /// With load set, each existing file replaces its dictionary. With save set, each
        /// dictionary is serialized to JSON and written only when that JSON's MD5 differs from the
        /// MD5 last written by this instance.
        /// </summary>
        void ManageFMapStatusInfo(bool load, bool save)
        {
            try
            {
                lock (m_lockObjForTwoDictionaries)
                {
                    var fmapStatusFiles = new string[] { FMAP_GRAPH_SYNCED_FILE, CLOUD_FILE_LOCAL_MD5_FILE };
                    foreach (var cacheFile in fmapStatusFiles)
                    {
                        // Both cache files sit in the folder returned for an empty topic id, the
                        // same folder GetFileMapsFullPath scans first.
                        var fmapStatusFile = Path.Combine(PaConverters.GetSysFolderForCircleOrTopic(Host, string.Empty), cacheFile);
                        // A missing cache file leaves the in-memory dictionary as it is (empty at
                        // startup), which only means more graph walks and hashing on the first
                        // pass.
                        if (load && File.Exists(fmapStatusFile))
                            LoadSingleFMAPStatusFile(cacheFile, fmapStatusFile);

                        if (save)
                        {
                            Dictionary<string, string> dictToWrite = null;
                            // Holds the MD5 of the JSON this instance last wrote for the chosen
                            // file. Loading does not set it, so the first save after launch always
                            // writes.
                            string lastWrittenFmapGraphMD5 = string.Empty;

                            if (cacheFile == FMAP_GRAPH_SYNCED_FILE)
                            {
                                dictToWrite = m_fmapGraphFullySyncedForHashcode;
                                lastWrittenFmapGraphMD5 = m_lastWrittenFmapGraphFileMd5;
                            }
                            else
                            {
                                dictToWrite = m_cloudFileLocalDiskMD5;
                                lastWrittenFmapGraphMD5 = m_lastWrittenCloudLocalFileMd5;
                            }
                            var jsonToWrite = JsonConvert.SerializeObject(dictToWrite);
                            var md5OfJson = HashCrc32.GetMD5ForString(jsonToWrite);
                            // Skips the disk write when nothing changed. For example, if a pass
                            // adds no fully-synced graphs and caches no new hashes, the JSON and
                            // its MD5 match the last write and the file is left alone.
                            if (md5OfJson != lastWrittenFmapGraphMD5)
                            {
                                // The last-written MD5 is recorded before the write; if
                                // WriteAllText throws, the catch below logs it and the next save
                                // with the same content will not retry.
                                if (cacheFile == FMAP_GRAPH_SYNCED_FILE)
                                    m_lastWrittenFmapGraphFileMd5 = md5OfJson;
                                else
                                    m_lastWrittenCloudLocalFileMd5 = md5OfJson;
                                File.WriteAllText(fmapStatusFile, jsonToWrite);
                                log.InfoFormat("{0} cached {1} {2} entries to disk", MethodInfo.GetCurrentMethod().Name, dictToWrite.Count, cacheFile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => load), PrintNameVal(() => save)); }
        }

        /// <summary>
        /// Replaces the whole dictionary rather than merging into it. A file that deserializes to
        /// null leaves the current dictionary untouched. A file that fails to read or parse is
        /// logged and then removed by HandleBadFMAPStatusFile, so the next save rewrites it from
        /// memory.
        /// </summary>
        void LoadSingleFMAPStatusFile(string cacheFile, string fmapStatusFile)
        {
            try
            {
                var dictLoaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(fmapStatusFile));
                if (dictLoaded != null)
                {
                    if (cacheFile == FMAP_GRAPH_SYNCED_FILE)
                        m_fmapGraphFullySyncedForHashcode = dictLoaded;
                    else
                        m_cloudFileLocalDiskMD5 = dictLoaded;
                    log.InfoFormat("{0} loaded {1} {2} entries", MethodInfo.GetCurrentMethod().Name, dictLoaded.Count, cacheFile);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("{0} got exception {1}", MethodInfo.GetCurrentMethod().Name, ex.ToString());
                HandleBadFMAPStatusFile(fmapStatusFile);
            }
        }

        /// <summary>
        /// Logs what it can about a corrupt cache file and deletes it. Length, contents and
        /// deletion each have their own try block, so a failure to read the size or text still lets
        /// the delete run.
        /// </summary>
        void HandleBadFMAPStatusFile(string fmapStatusFile)
        {
            long fileLength = 0;
            string sContents = string.Empty;
            try
            {
                var fi = new FileInfo(fmapStatusFile);
                fileLength = fi.Length;
            }
            catch (Exception ex)
            {
                log.WarnFormat("{0} excepted getting file length for {1}....{2}",
                MethodInfo.GetCurrentMethod().Name, fmapStatusFile, ex.Message);
            }
            try
            {
                sContents = File.ReadAllText(fmapStatusFile);
            }
            catch (Exception ex)
            {

                log.WarnFormat("{0} excepted getting file contents for {1}...{2}",
                MethodInfo.GetCurrentMethod().Name, fmapStatusFile, ex.Message);
            }
            try
            {
                var sCrashNote = string.Format("{0} is going to delete bad status file {1}" +
                "\r\nFileSize is {2} and the contents are:\r\n", MethodInfo.GetCurrentMethod().Name,
                fmapStatusFile, fileLength);
                log.Info(sCrashNote);

                // Contents go to the log in pieces from ToChunks(512), numbered from CHUNK 1, so a
                // large corrupt file can still be read back from the log after SafeDelete removes
                // it.
                var chunks = sContents.ToChunks(512);
                int chunk = 0;
                foreach (string s in chunks)
                {
                    log.Info("CHUNK " + ++chunk + ": " + s);
                }
                var bDidSafeDelete = Paths.SafeDelete(fmapStatusFile);
                log.InfoFormat("{0} deletefile result was {1}", MethodInfo.GetCurrentMethod().Name, bDidSafeDelete);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, PrintNameVal(() => fmapStatusFile));
            }
        }

        /// <summary>
        /// Drops one entry from the local-disk MD5 cache. Keys are SYS or FMAP file names or
        /// FmapIDs, depending on who stored them. The next NeedToSyncThisCloudFile or FMAP upload
        /// check for that key hashes the file on disk again.
        /// </summary>
        internal void ClearMD5Cache(string cacheKey)
        {
            try
            {
                lock (m_lockObjForTwoDictionaries)
                {
                    m_cloudFileLocalDiskMD5.Remove(cacheKey);
                }
                log.InfoFormat("{0} cleared cache entry for  {1}", MethodBase.GetCurrentMethod().Name, cacheKey);
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => cacheKey)); }
        }

        /// <summary>
        /// Only FMAPs whose path contains this device's DeviceProfileID are loaded here, so peer
        /// FMAPs are never rewritten. A load failure is just logged, and the FMAP is then read as
        /// it stands by UpdateGlobalFmapSingleFile.
        /// </summary>
        void HandleFormatMigration(string fmapFullPath)
        {
            try
            {
                // since the FMAP is going to need to be interpreted now,  migrate it to the latest 
                if (fmapFullPath.ContainsInsensitiveTrim(FendaDorConfig.DeviceProfileID))
                {
                    FileMap oldFmap = null;
                    // if we cant load the file no big deal, gonna go with defaults and sync will refresh
                    if (BaseDataFile.LoadFromDisk<FileMap>(fmapFullPath, ref oldFmap))
                    {
                        // For example, a file at FormatRevision 4 is migrated and saved, and one
                        // already at 5 is left untouched.
                        if (oldFmap.FormatRevision < 5)
                        {
                            MigrateToV5(oldFmap);
                        }
                    }
                    else
                    {
                        log.WarnFormat("{0} failed to load {1}", MethodInfo.GetCurrentMethod().Name, fmapFullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Upgrades a loaded FMAP to revision 5 and saves it through SaveToDiskUpdateCache, passing
        /// the FMAP mutex name and this manager. Iterating Keys while assigning FmapID is allowed
        /// because only the record objects change, not the dictionary.
        /// </summary>
        void MigrateToV5(FileMap fileMap)
        {
            log.Info("Migrating local FMAP to v5");
            try
            {
                // entries without an FmapID take the key they are stored under
                foreach (var k in fileMap.Files.Keys)
                {
                    if (fileMap.Files[k].FmapID.IsNullEmpty())
                        fileMap.Files[k].FmapID = k;
                }

                // Set before saving so the file on disk passes the MIN_FORMAT_VERSION check in
                // UpdateGlobalFmapSingleFile.
                fileMap.FormatRevision = 5;
                fileMap.SaveToDiskUpdateCache(MutexForFileMapMgr, this);
                // no need to update global map as we are doing this right on load anyway
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, PrintNameVal(() => fileMap.PathOnDisk));
            }
        }
        #region properties
        /// <summary>
        /// Logger is created lazily on first use and then reused for every instance.
        /// </summary>
        static IPALog log { get { return m_log = m_log ?? Logging.GetClassLogger(); } }
        private static IPALog m_log = null;
        /// <summary>
        /// Keyed by the key each record has in its FMAP's Files dictionary, which the code here
        /// treats as the FmapID; lookups ignore case. It holds records from every loaded FMAP, own
        /// and peer, each tagged with OwningFileMapFileName and OwnerID so one FMAP's records can
        /// be replaced on reload. Changes are made while holding MutexForFileMapMgr.
        /// </summary>
        public ConcurrentDictionary<string, FileRecord> GlobalFileRecordList = new ConcurrentDictionary<string, FileRecord>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// FmapIDs queued by OnDemandSync for download ahead of the normal graph walk; every access
        /// locks the list itself.
        /// </summary>
        List<string> m_onDemandSyncFiles = new List<string>();
        /// <summary>
        /// Filled in by Initialize; empty until then.
        /// </summary>
        string MutexForFileMapMgr = string.Empty;
        /// <summary>
        /// SyncNow compares against this to ignore non-forced requests in roughly the first five
        /// seconds of the instance's life.
        /// </summary>
        System.DateTime TimeStartedUTC = G.TimeFix.UtcNow;
        /// <summary>
        /// MinValue until the first pass ends, which makes the seconds-since-last-sync very large,
        /// so a .pvm save before then gets the plain 2-second delay.
        /// </summary>
        System.DateTime TimeLastSyncCompleted = System.DateTime.MinValue;

        /// <summary>
        /// Only appears in log lines, to tell instances apart.
        /// </summary>
        string ObjectInstanceID = Guid.NewGuid().ToString();
        /// <summary>
        /// FmapID of the file being downloaded, or empty between downloads. It is volatile because
        /// IsFileCurrentlySyncing reads it from other threads while a pass writes it.
        /// </summary>
        volatile string m_fmapIdDownloadingNow = string.Empty;
        /// <summary>
        /// Maps a SYS file name, FMAP file name or FmapID to the GetAzureMD5 hash of the local
        /// copy. Guarded by m_lockObjForTwoDictionaries and saved to CLOUD_FILE_LOCAL_MD5_FILE. A
        /// cached value is trusted without rehashing until ClearMD5Cache or a new download replaces
        /// it.
        /// </summary>
        Dictionary<string, string> m_cloudFileLocalDiskMD5 = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Maps a peer FMAP file name to the cloud ContentMD5 it had when both download passes
        /// finished for it. A matching MD5 later lets NeedToSyncThisFmap skip that whole graph.
        /// Saved to FMAP_GRAPH_SYNCED_FILE.
        /// </summary>
        Dictionary<string, string> m_fmapGraphFullySyncedForHashcode = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Guards both MD5 dictionaries, including reassignment on load. UpdateFileSyncStats takes
        /// it while already holding the SyncInfo lock, so code that needs both should take SyncInfo
        /// first.
        /// </summary>
        object m_lockObjForTwoDictionaries = new object();

        /// <summary>
        /// Carries the sync-state flags plus current-download and peer byte/file counters. Counter
        /// updates lock on this object, and GetFileSyncStats hands out deep copies.
        /// </summary>
        public FileSyncStatus SyncInfo = new FileSyncStatus();

        /// <summary>
        /// Compared with the MD5 of freshly serialized JSON in ManageFMapStatusInfo to decide
        /// whether the cache file must be rewritten.
        /// </summary>
        string m_lastWrittenFmapGraphFileMd5 = string.Empty;
        string m_lastWrittenCloudLocalFileMd5 = string.Empty;
        /// <summary>
        /// Case-insensitive set of paths recorded as unreadable; only the keys matter, as the value
        /// is always true.
        /// </summary>
        Dictionary<string, bool> m_unreadableFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
        #endregion

        /// <summary>
        /// Replaces, in GlobalFileRecordList, every record that came from this FMAP file with the
        /// file's current contents. The caller must already hold MutexForFileMapMgr. A no-wait
        /// PaMutex with ThreadAlreadyOwnedMutex detects a missing lock and logs it, but the method
        /// carries on regardless.
        /// </summary>
        void UpdateGlobalFmapSingleFile(string fmapFullPath)
        {
            try
            {
                using (var mutex = new PaMutex(MutexForFileMapMgr, PaConstants.Threading.MUTEX_NO_WAIT, false))
                {
                    if (false == mutex.ThreadAlreadyOwnedMutex())
                    {
                        EH.StdLog("DEV MISTAKE - caller did not lock FMAP before calling this method. Check callstack", log,
                            70000, null, true, null,
                            PrintNameVal(() => MutexForFileMapMgr), MethodInfo.GetCurrentMethod().Name);
                    }
                    // Paths whose file name lacks FMAP are ignored completely; not even their old
                    // records are removed.
                    if (Path.GetFileName(fmapFullPath).ContainsInsensitive("FMAP"))
                    {
                        // drop the entries previously loaded from this FMAP before reloading it
                        var fmapFileName = Path.GetFileName(fmapFullPath);
                        // ToList takes a snapshot first so TryRemove does not act on the same
                        // enumeration it is walking.
                        foreach (var kvp in GlobalFileRecordList.Where(qry => qry.Value.OwningFileMapFileName == fmapFileName).ToList())
                        {
                            FileRecord removedRec;
                            if (!GlobalFileRecordList.TryRemove(kvp.Key, out removedRec))
                            {
                                log.ErrorFormat("{0} unable to remove GlobalFileRecordList entry with key: {1}",
                                    MethodInfo.GetCurrentMethod().Name, kvp.Key);
                            }
                        }
                        // Old records are already gone at this point, so an FMAP deleted from disk
                        // makes its files disappear from the table. The warning is raised only
                        // while the manager is running.
                        if (!File.Exists(fmapFullPath))
                        {
                            if (!m_Stopped)
                            {
                                EH.StdLog("The FMAP file was not on disk, dev should investigate. We expect this file to be present.", log,
                                    70000, null, true, null, PrintNameVal(() => fmapFullPath));
                            }
                        }
                        else
                        {
                            // A parse failure lands in the catch below after the removal step, so
                            // a corrupt FMAP contributes no records until a good copy is loaded.
                            var fileMap = JsonConvert.DeserializeObject<FileMap>(File.ReadAllText(fmapFullPath));
                            // An FMAP below the minimum revision also ends up with no records,
                            // because its old ones were removed above and nothing is added.
                            if (fileMap.FormatRevision >= MIN_FORMAT_VERSION)
                            {
                                foreach (string key in fileMap.Files.Keys)
                                {
                                    var fileRec = fileMap.Files[key];
                                    // Each record is stamped with its source FMAP's bare file name
                                    // and an owner id taken from the path; the removal step above
                                    // and DeleteLatestRevision rely on these.
                                    fileRec.OwningFileMapFileName = Path.GetFileName(fmapFullPath);
                                    fileRec.OwnerID = PaConverters.GetOwnerIdFromFmapFullPathOrFilename(fmapFullPath);
                                    // Indexer assignment, so when two FMAPs hold the same key the
                                    // one loaded last owns the record.
                                    GlobalFileRecordList[key] = fileRec;
                                }
                            }
                            else
                            {
                                log.WarnFormat("Skipping peer FMAP, version is too old: {0}    {1}", fileMap.FormatRevision, fmapFullPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => fmapFullPath)); }
        }

        #region SearchJobsStuff

        /// <summary>
        /// Handles a freshly downloaded SYS FMAP: reloads its records under the FMAP lock, raises
        /// Host.FileUpdated, then queues a search-index job for the file. The lock is released
        /// before the event fires, so handlers can take it themselves.
        /// </summary>
        internal void SysFmapArrived(string fileDownloadedFullPath)
        {
            log.InfoFormat("{0} - updating cache and queuing search index job for pathFromPaRoot->{1}", MethodInfo.GetCurrentMethod().Name,
                fileDownloadedFullPath.RelativeToPaRoot());

            using (new PaMutex(MutexForFileMapMgr))
            {
                // update our FileRecord list, after this the filename with rev # will be found
                this.UpdateGlobalFmapSingleFile(fileDownloadedFullPath);
            }

            Host.FileUpdated?.Invoke(this, new FileUpdatedEventArgs() { AppID = this.Host.AppID });

            // The FMAP path goes in as the third argument of EnqueueWorkItem;
            // SysSharedSettingsArrived passes its file as the fourth.
            PaSearchGlobal.Instance.LuceneIndex.EnqueueWorkItem(Host, string.Empty, fileDownloadedFullPath);
        }

        /// <summary>
        /// Queues the settings file for indexing only; no FMAP or table state changes.
        /// </summary>
        internal void SysSharedSettingsArrived(string fileDownloadedFullPath)
        {
            PaSearchGlobal.Instance.LuceneIndex.EnqueueWorkItem(Host, string.Empty, string.Empty, fileDownloadedFullPath);
        }

        /// <summary>
        /// since this is a pita stuff it in fmm for now
        /// </summary>
        /// <param name="m_pvmFilePath"></param>
        internal void RememberUnreadableFile(string m_pvmFilePath, bool readable)
        {
            try
            {
                // readable == true removes the path, false records it; the dictionary ignores
                // case, so paths differing only in case count as one entry.
                if (readable)
                {
                    m_unreadableFiles.Remove(m_pvmFilePath);
                }
                else
                {
                    m_unreadableFiles[m_pvmFilePath] = true;
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => m_pvmFilePath), PrintNameVal(() => readable)); }
        }

        /// <summary>
        /// True only when RememberUnreadableFile last recorded the path as unreadable; exceptions
        /// are logged and give false.
        /// </summary>
        internal bool IsUnreadableFile(string pvmFullPath)
        {
            var bUnreadable = false;
            try
            {
                bUnreadable = m_unreadableFiles.ContainsKey(pvmFullPath);
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => pvmFullPath)); }
            return bUnreadable;
        }
        #endregion SearchJobsStuff

        /// <summary>
        /// True when the record's FmapID equals the one DownloadFromCloudSingleFileRecord is
        /// fetching at this moment.
        /// </summary>
        internal bool IsFileCurrentlySyncing(FileRecord fileRecToCheck)
        {
            bool isSyncing = false;
            if (fileRecToCheck.FmapID == m_fmapIdDownloadingNow)
            {
                log.InfoFormat("{0} is returning true for {1}", MethodInfo.GetCurrentMethod().Name, fileRecToCheck.FileName);
                isSyncing = true;
            }
            return isSyncing;
        }

        /// <summary>
        /// Arms the timer for a pass 5 s from now and then every 15 min. A second Start only
        /// re-arms it with Change rather than creating another timer. Nothing happens once the app
        /// is shutting down.
        /// </summary>
        public void Start()
        {
            try
            {
                if (ClientShared.ShuttingDown) return;
                log.InfoFormat("FMM {0} called for circle {1}", MethodBase.GetCurrentMethod().Name, Host.AppID);

                // Cleared before arming, so a pass that fires right away does not see a stale stop
                // flag.
                m_Stopped = false;
                if (m_MainTimer == null)
                {
                    m_MainTimer = new Timer(MainTimerRoutine, null, MAIN_TIMER_STARTUP_INTERVAL, MAIN_TIMER_INTERVAL);
                }
                else
                {

                    m_MainTimer.Change(MAIN_TIMER_STARTUP_INTERVAL, MAIN_TIMER_INTERVAL);
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
        }

        /// <summary>
        /// Stops future and current passes: raises m_Stopped, disables the timer with Change(-1,
        /// -1), then blocks until it can take the file-sync mutex and releases it at once.
        /// </summary>
        public void Stop()
        {
            try
            {
                log.InfoFormat("FMM {0} called for circle {1}", MethodInfo.GetCurrentMethod().Name, Host.AppID);
                m_Stopped = true;

                if (m_MainTimer != null)
                { m_MainTimer.Change(-1, -1); }
                // a pass in progress holds the file-sync mutex and ends at its next m_Stopped check
                using (GetFileSyncMutex(0)) { }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
        }

        /// <summary>
        /// Pulls the next pass forward without starting a thread. Callers are serialized through a
        /// PaMutex named after this method. Nothing is rescheduled while stopped or before Start
        /// has created the timer.
        /// </summary>
        public void DoFileSyncSoon(string sourceFileHint = "")
        {
            // sync would occasionally occur while txtnote was waiting for
            // a write to finish, this would be horrible so we have a timer implementation
            using (new PaMutex(MethodInfo.GetCurrentMethod().Name))
            {
                if (!m_Stopped && m_MainTimer != null)
                {
                    // when triggered by a save to a pvm, wait a little while to allow info to get synced up
                    // to other devices - this addresses issue #1076 
                    int fireIn = AdjustFireTimerIntervalToCompensateForPVMTriggeredSyncRequests(sourceFileHint);

                    // Change resets the due time on every call, so a burst of saves keeps pushing
                    // the pass back. For example, three saves one second apart give a single pass
                    // 2 s after the last one.
                    m_MainTimer.Change(fireIn, MAIN_TIMER_INTERVAL);
                }
            }
        }

        /// <summary>
        /// Returns the delay in milliseconds for DoFileSyncSoon: 2,000 by default, or for a .pvm
        /// hint, whatever is left of 60 seconds since the last completed pass.
        /// </summary>
        int AdjustFireTimerIntervalToCompensateForPVMTriggeredSyncRequests(string sourceFileHint)
        {
            int fireIn = MAIN_TIMER_FIRE_SOON_INTERVAL;
            try
            {
                // An empty hint has no extension, so only .pvm paths take the longer wait.
                if (Path.GetExtension(sourceFileHint).ContainsInsensitive(".pvm"))
                {
                    var tspan = DateTime.UtcNow.Subtract(TimeLastSyncCompleted);
                    var nSecondsSinceLastSync = tspan.TotalSeconds;
                    if (nSecondsSinceLastSync <= 60)
                    {
                        // Example: the last pass finished 20.4 s ago, (int)20.4 is 20, giving (60
                        // - 20) * 1000 = 40,000 ms; at 75 s the condition fails and the 2,000 ms
                        // default stands.
                        fireIn = (60 - (int)nSecondsSinceLastSync) * 1000;
                        log.InfoFormat("{0} decided to wait {1}ms before upsyncing because #1076. Seconds since last sync is {2}",
                            MethodInfo.GetCurrentMethod().Name, fireIn, nSecondsSinceLastSync);
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => sourceFileHint)); }
            return fireIn;
        }

        /// <summary>
        /// Timer callback; the return value of FileSyncRoutine is not used here because the timer
        /// fires again on its own.
        /// </summary>
        void MainTimerRoutine(Object state)
        {
            log.DebugFormat("{0} has fired", MethodInfo.GetCurrentMethod().Name);

            FileSyncRoutine();
        }

        /// <summary>
        /// Set by SyncNow when its pass could not get the sync mutex; the pass that holds the mutex
        /// checks it after finishing and loops once more instead of ending.
        /// </summary>
        bool m_SyncAgain = false;
        /// <summary>
        /// Starts a pass on a thread-pool task. Non-forced requests in roughly the first five
        /// seconds after construction are dropped, because the startup timer pass is due then
        /// anyway.
        /// </summary>
        public void SyncNow(bool bForce = false)
        {
            if (bForce)
            {
                log.Info("Forcing file sync");
            }
            // if the object was like created and SyncNow was immediately called, then do not
            // run the process (if it is not already running) because the Start() stuff is running
            // this was causing the peer sync to run twice on every restart, not a big deal

            if (bForce || (G.TimeFix.UtcNow.Subtract(TimeStartedUTC).TotalSeconds.ToInt32() > 5))
            {
                log.Info("A request for immediate file sync was received.");
                Task.Factory.StartNew(() =>
                {
                    // A false return means the sync mutex was busy (or the manager was already
                    // stopped), so the flag asks the running pass to go round again.
                    if (!FileSyncRoutine())
                    {
                        log.InfoFormat("Sync is in progress. Setting flag so immediate subsequent sync will happen.");
                        m_SyncAgain = true;
                    }
                });
            }
            else
            {
                log.InfoFormat("{0} ignoring sync request since we are starting up and will sync anyway.", MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Runs one or more sync passes on the calling thread and returns true if at least one pass
        /// ran. Each pass takes the per-host sync mutex with a short wait and runs upload, then
        /// download, then consistency. If another pass holds the mutex, the method gives up at once
        /// and returns false.
        /// </summary>
        bool FileSyncRoutine()
        {
            bool bSyncOK = false;

            // A host at BackgroundHalfLife priority skips sync entirely and still reports true, so
            // SyncNow does not queue a repeat.
            if (Host.m_syncPriority == SyncPriority.BackgroundHalfLife)
            {
                EH.StdLog($"File sync bypass due to background status LOGONCE 15 circle {Host.AppID}", log
                    , 40000, null, false, 15);
                return true;
            }
            // NOT_STARTED is cleared and IN_PROGRESS set before any work; both changes raise
            // SyncStateChangedEvent listeners through the handler wired in Initialize.
            SyncInfo.SyncState &= ~FileSyncState.FILE_SYNC_STATE_NOT_STARTED;
            SyncInfo.SyncState |= FileSyncState.FILE_SYNC_STATE_SYNC_IN_PROGRESS;
            // The pass runs below normal priority and the caller's priority is put back
            // afterwards, because this may be a borrowed thread-pool thread.
            ThreadPriority previousThreadPriority = Thread.CurrentThread.Priority;
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            // Loops only while m_SyncAgain is set by a request that arrived during the pass and
            // the manager is not stopped.
            while (!m_Stopped)
            {
                var et = new ElapsedTimer($"{MethodInfo.GetCurrentMethod().Name}-circle-{Host.AppID}");
                // The third argument false is the same one the other lock-and-test sites pass
                // before checking OwnsMutex.
                using (var mutex = new PaMutex(GetFileSyncMutexName(), PaConstants.Threading.MUTEX_SHORT_WAIT, false))
                {
                    if (mutex.OwnsMutex)
                    {
                        m_Idle = false;
                        log.Info("Idle is false #1869");
                        // Cleared before the work starts, so any SyncNow that fails to get the
                        // mutex during this pass sets it again and causes one more loop.
                        m_SyncAgain = false;
                        // Uploads come first so this device's new files and their Uploaded flags
                        // reach the cloud before its FMAPs, and peers only download entries marked
                        // Uploaded.
                        UploadMyFiles();
                        DownloadFileSync();
                        CheckConsistency();
                        bSyncOK = true;
                        m_Idle = true;
                        log.Info("Idle is true  #1869");
                    }
                    else
                    {
                        log.InfoFormat("{0} failed to get mutex, another sync must be in progress: {1}", MethodInfo.GetCurrentMethod().Name, GetFileSyncMutexName());
                        // Leaves the loop without work; bSyncOK stays false so a caller from
                        // SyncNow sets m_SyncAgain.
                        break;
                    }
                }
                et.ElapsedMs($"sync for FMM ObjectInstanceID {ObjectInstanceID} circle {Host.AppID}");
                if (!m_SyncAgain)
                    break;
                else
                {
                    log.InfoFormat("Immediately syncing again due to pending sync request. ObjectInstanceID {0} circle {1}",
                        ObjectInstanceID, Host.AppID);
                }
            }
            if (m_Stopped)
            {
                log.InfoFormat("{0} FMM is stopped. FMM ObjectInstanceID {1} CircleID:{2}",
                    MethodInfo.GetCurrentMethod().Name, ObjectInstanceID, Host.AppID);
            }
            // The cleanup below runs on every path out of the loop, including the early break and
            // a stop.
            Thread.CurrentThread.Priority = previousThreadPriority;
            SyncInfo.SyncState &= ~FileSyncState.FILE_SYNC_STATE_SYNC_IN_PROGRESS;
            // AdjustFireTimerIntervalToCompensateForPVMTriggeredSyncRequests measures from this
            // moment.
            TimeLastSyncCompleted = DateTime.UtcNow;
            return bSyncOK;
        }

        /// <summary>
        /// Returns a PaMutex on the same name FileSyncRoutine uses; the caller must dispose it to
        /// release it. TimeSpan(0, 0, 1000) is hours, minutes, seconds, so the wait is 1,000 s (16
        /// min 40 s).
        /// </summary>
        public PaMutex GetFileSyncMutex(int nSecondsToWait)
        {
            return new PaMutex(GetFileSyncMutexName(), new TimeSpan(0, 0, 1000), true);// think this makes sense roughly even as 50 mb files in path find takes longer
        }

        /// <summary>
        /// The sync lock is separate from MutexForFileMapMgr, so FMAP edits can still go ahead
        /// while a long pass holds this one.
        /// </summary>
        string GetFileSyncMutexName()
        {
            return this.MutexForFileMapMgr + "FileSyncRoutine";
        }

        void CheckConsistency()
        {
        }

        void CheckConsistencySingleFile(StringBuilder results, Dictionary<string, FileDetailWithStatus> CloudFileList, string cloudFMAP)
        {
        }


        /// <summary>
        /// Uploads every file record owned by this device, then this device's FMAPs. A broadcast
        /// goes out when a non-.pvm file was uploaded or a rename asked for one.
        /// </summary>
        void UploadMyFiles()
        {
            var et = new ElapsedTimer($"{MethodInfo.GetCurrentMethod().Name}");

            // Keys are taken as a snapshot under the FMAP lock, so records added during the
            // uploads wait for the next pass.
            var guidKeysForFileEntries = GrabKeyListFilesOwnedByMe();
            bool nonPVMUploaded = false;
            UploadProcessFiles(guidKeysForFileEntries, ref nonPVMUploaded);
            UploadMyFileMaps(ref nonPVMUploaded);
            if (nonPVMUploaded || ForceBroadcastNow)
            {
                ForceBroadcastNow = false;
                // The flag is cleared before broadcasting, so a rename arriving during the
                // broadcast still triggers another one next pass.
                Host.BroadcastFileSyncNow();
            }
        }

        /// <summary>
        /// Two phases. Under the FMAP lock, each own FMAP whose content differs from the cloud is
        /// copied to a temp file and becomes a job. Only if every FMAP was prepared are the jobs
        /// uploaded, outside the lock. A single failure, a lock failure or a failed cloud listing
        /// cancels all uploads for this pass.
        /// </summary>
        void UploadMyFileMaps(ref bool uploadedNonPVM)
        {
            var upLoadJobs = new List<UploadFmapJob>();


            try
            {
                bool flushData = true;
                List<FileDetails> azureFmapMD5Info = null;
                // The cloud listing is done before taking the FMAP lock, so the lock is not held
                // during the network call.
                if (AzureFetchMyFmapDetails(out azureFmapMD5Info))
                {
                    // setup job list
                    using (var mutex = new PaMutex(MutexForFileMapMgr))
                    {
                        if (mutex.OwnsMutex)
                        {
                            // An FMAP counts as this device's when its full path contains the
                            // DeviceProfileID, compared in lower case.
                            var purpleFileMapList = GetFileMapsFullPath().Where(qry => qry.ToLower().Contains(FendaDorConfig.DeviceProfileID.ToLower())).ToList();
                            foreach (var fmap in purpleFileMapList)
                            {
                                // Stops at the first failure so a partial set of FMAPs is never
                                // uploaded.
                                if (!UploadMyFileMapsProcessSingleFmapToJob(fmap, azureFmapMD5Info, upLoadJobs))
                                {
                                    flushData = false;
                                    log.WarnFormat("An FMAP upload failed, processing will not continue. {0}", fmap);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            log.WarnFormat("Unable to lock FMAP for FMAP upload. This is unexpected but generally recoverable {0}", this.MutexForFileMapMgr);
                            flushData = false;
                        }
                    }
                }
                else
                {
                    flushData = false;
                }
                if (flushData)
                {
                    foreach (UploadFmapJob ufj in upLoadJobs)
                    {
                        // Checked between uploads so Stop does not wait for the whole job list.
                        if (m_Stopped)
                        {
                            break;
                        }
                        AzureUploadSingleMyFmap(ref uploadedNonPVM, ufj);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Decides whether one own FMAP needs uploading and, if so, makes a temp copy and adds a
        /// job. Returns false only when the temp copy fails or an exception occurs, which makes the
        /// caller cancel every upload for this pass.
        /// </summary>
        bool UploadMyFileMapsProcessSingleFmapToJob(string fmapFullPath, List<FileDetails> azureFmapMD5Info, List<UploadFmapJob> uploadJobList)
        {
            var flushData = true;
            try
            {
                bool bUploadFile = false;
                var fmapLocalFilename = Path.GetFileName(fmapFullPath);

                // for each FMAP, find out if we have any in azure with the same filename. 
                var azureFD = azureFmapMD5Info.Where(qry2 => qry2.FileName.EqualsInsensitive(fmapLocalFilename)).FirstOrDefault();
                if (azureFD == null)
                {
                    bUploadFile = true;
                }
                else
                {
                    // check against cache of local md5 or recalc 
                    // the cache was born from issue #1849
                    var md5OnDisk = string.Empty;
                    bool retrievedFromCache;
                    var fileNameToCheckMD5 = Path.GetFileName(fmapFullPath);
                    lock (m_lockObjForTwoDictionaries)
                    {
                        // Cached by FMAP file name; a hit is trusted without rehashing, so an FMAP
                        // changed on disk is compared using its old hash until its cache entry is
                        // cleared (see ClearMD5Cache).
                        retrievedFromCache = m_cloudFileLocalDiskMD5.TryGetValue(fileNameToCheckMD5, out md5OnDisk);
                    }
                    if (retrievedFromCache == false)
                    {
                        // On a miss the file is hashed and the result cached for later passes and
                        // saved with the status files.
                        md5OnDisk = HashCrc32.GetAzureMD5(fmapFullPath);
                        lock (m_lockObjForTwoDictionaries)
                        {
                            m_cloudFileLocalDiskMD5[fileNameToCheckMD5] = md5OnDisk;
                        }
                    }
                    // Case-sensitive string comparison with the cloud ContentMD5, e.g. a hash
                    // differing only in letter case still counts as changed.
                    if (md5OnDisk.Equals(azureFD.ContentMD5) == false)
                    {
                        bUploadFile = true;
                    }
                }
                if (bUploadFile)
                {
                    // The upload reads this copy rather than the live FMAP, so the live file can
                    // be rewritten under the FMAP lock while the upload runs.
                    var tempFileToUpload = Host.GetCircleInternalTempFileName();
                    if (!Paths.SafeCopy(fmapFullPath, tempFileToUpload))
                    {
                        log.WarnFormat("Failed to make temp copy. {0} cannot proceed.  FMAP:{1}   tempCopy:{2}", MethodInfo.GetCurrentMethod().Name, fmapFullPath, tempFileToUpload);
                        flushData = false;
                    }
                    else
                    {
                        uploadJobList.Add(new UploadFmapJob() { FmapFullPath = fmapFullPath, TempCopyFmapFullPath = tempFileToUpload });
                    }
                }
            }
            catch (Exception ex)
            {
                flushData = false;
                EH.StdLogException(log, ex, PrintNameVal(() => fmapFullPath));
            }
            return flushData;
        }

        /// <summary>
        /// Uploads one job's temp copy under the FMAP's bare file name. A failure is only logged;
        /// the next pass sees the MD5 mismatch and builds the job again.
        /// </summary>
        void AzureUploadSingleMyFmap(ref bool uploadedNonPVM, UploadFmapJob fmapJob)
        {
            try
            {
                var fmapCloudFileName = Path.GetFileName(fmapJob.FmapFullPath);
                log.DebugFormat("Uploading my file map to cloud at {0}", fmapCloudFileName);
                // .Result blocks this sync thread until the upload task ends.
                if (!Host.CloudFS.UploadFile(fmapJob.TempCopyFmapFullPath, fmapCloudFileName).Result)
                {
                    // nothing to do but wait for the next sync routine which will try again
                    log.WarnFormat("{0} failed on {1}", MethodInfo.GetCurrentMethod().Name, fmapCloudFileName);
                }
                return;
            }
            catch (Exception ex)
            {
                var fmapForLog = fmapJob.FmapFullPath;
                EH.StdLogException(log, ex, PrintNameVal(() => fmapForLog));
                return;
            }
            finally
            {
                // Runs on success, failure and exception, so a temp copy never outlives its job.
                Paths.SafeDelete(fmapJob.TempCopyFmapFullPath);
            }
        }
        /// <summary>
        /// Lists this device's FMAPs in the cloud and copies only FileName and ContentMD5 into new
        /// FileDetails. A null task result leaves the list empty, which makes every own FMAP look
        /// new.
        /// </summary>
        bool AzureFetchMyFmapDetails(out List<FileDetails> outAzureFileDetails)
        {
            bool bReturnFlagOK = true;
            outAzureFileDetails = new List<FileDetails>();
            var etAzureFMAP = new ElapsedTimer(MethodInfo.GetCurrentMethod().Name);
            try
            {
                // For a DeviceProfileID of "AB12" the filter string is "SYS.ab12.FMAP".
                var cloudFmapFilter = string.Format("{0}.{1}.{2}",
                    "SYS", FendaDorConfig.DeviceProfileID.ToLower(), "FMAP");
                var list1 = Host.CloudFS.GetFileList(cloudFmapFilter);
                if (list1.Result != null)
                {
                    foreach (FileDetails foo in list1.Result)
                    {

                        FileDetails item = new FileDetails();
                        item.ContentMD5 = foo.ContentMD5;
                        item.FileName = foo.FileName;
                        outAzureFileDetails.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            etAzureFMAP.ElapsedMs("done", 4000);
            return bReturnFlagOK;
        }

        /// <summary>
        /// Uploads one record at a time, returning early once Stop has been called; each call takes
        /// and releases the FMAP lock itself.
        /// </summary>
        void UploadProcessFiles(List<string> guidKeysForFileEntries, ref bool uploadedNonPVM)
        {
            foreach (string thisGuid in guidKeysForFileEntries)
            {
                if (m_Stopped)
                {
                    return;
                }
                UploadProcessSingleFile(thisGuid, ref uploadedNonPVM);
            }
        }

        /// <summary>
        /// Builds the list shown for one topic: one entry per GUID-keyed base file (RevisionNumber
        /// 0, ShowInDocuments, topic matched ignoring case). Deleted bases are skipped, and each
        /// remaining base is replaced by its highest revision with this device's replication
        /// behavior folded in. Exceptions are logged and give whatever was built up to that point.
        /// </summary>
        internal List<FileRecord> GetAllDisplayFiles(string topicID)
        {
            var fileRecPool = new List<FileRecord>();
            try
            {
                var et = new ElapsedTimer(MethodInfo.GetCurrentMethod().Name + " TopicID:" + topicID);

                // Client settings are read once as a copy rather than per file, so the FMAP lock
                // is not held while waiting on the settings.
                var replicationInfoClientSettings = ClientShared.Instance.ReplicationBehaviorGetLockSafeCopy();

                // we cache all FMAP files in a dic key=FMAPGuid, value=FileRecord for confirmed existing and desired
                // revision.
                using (new PaMutex(MutexForFileMapMgr))
                {
                    var deletedFmaps = Host.SoMgr.GetDeletedFmapBaseIDs(topicID);
                    // ToList ends the query before the loop, so table changes made by other
                    // threads during the loop do not affect which bases are visited.
                    foreach (var fmapID in GlobalFileRecordList.Values
                        .Where(qry => qry.RevisionNumber == 0 && qry.ShowInDocuments && qry.TopicID.ToLower() == topicID.ToLower())
                        .Select(qry => qry.FmapID).ToList())
                    {
                        // Non-GUID keys come from FMAP entries the code cannot match to revision
                        // chains, so they are logged and left out of the display.
                        if (!UsefulFunctions.IsGuid(fmapID))
                        {
                            EH.LogOnce(log, filterid: 5, withStackTrace: false, msBetweenOccurrences: 60000,
                                formatString: "Non-GUID FMAP key will be ignored =>{0}<=  client way out of date?", args: fmapID);
                            continue;
                        }
                        // Looked up by FmapID, which assumes the record is stored under its own
                        // FmapID (MigrateToV5 sets empty FmapIDs to their keys).
                        var revFileRec = GlobalFileRecordList[fmapID];
                        // Deletion is recorded per base revision id, so deleting a file hides the
                        // whole revision chain.
                        if (deletedFmaps.Contains(revFileRec.GetBaseRevisionID()))
                        {
                            log.InfoFormat("Skipping deleted file {0}", revFileRec.FileName);
                            continue;
                        }
                        if (CheckForDuplicateFilenameDisregardCase(revFileRec))
                        {
                            if (UsefulFunctions.IsGuid(revFileRec.FmapID))
                            {
                                // Example: base A at revision 0, with records whose BaseRevisionID
                                // is A at revisions 1 and 2; the ordered list ends with revision
                                // 2, which is shown. If no record points at A, the revision-0
                                // record itself is shown.
                                var initialFileRevisionCollection = GlobalFileRecordList.Values.Where(qry2 => qry2.BaseRevisionID == fmapID)
                                    .OrderBy(qry2 => qry2.RevisionNumber).ToList();
                                FileRecord latestRev;
                                if (initialFileRevisionCollection.Count == 0)
                                {
                                    latestRev = revFileRec;
                                }
                                else
                                {
                                    latestRev = initialFileRevisionCollection.Last();
                                }

                                // Keyed by the base id, so one setting covers every revision of
                                // the file.
                                FoldInDeviceReplicationBehavior(replicationInfoClientSettings, fmapID, latestRev);
                                fileRecPool.Add(latestRev);
                            }
                            else
                            {
                                EH.LogOnce(log, filterid: 5, withStackTrace: false, msBetweenOccurrences: 60000,
                                    formatString: "Non-GUID fmapID will be ignored =>{0}<=  client way out of date?", args: revFileRec.FmapID);
                            }

                        }

                    }
                }
                et.ElapsedMs("enumerating circle Files", 200);
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => Host.AppID)); }
            return fileRecPool;
        }

        /// <summary>
        /// Writes the effective replication behavior into the record's transient field:
        /// EnsureAvailableBelowThresholdOnly unless client settings hold an override for this host
        /// and base id. The record is the object stored in GlobalFileRecordList, so the value is
        /// visible to every reader of the table.
        /// </summary>
        void FoldInDeviceReplicationBehavior(
            Dictionary<string, FileReplicationDeviceInfo> clientSettingsStoredReplicationBehavior,
            string fmapID, FileRecord latestRev)
        {
            try
            {
                // start with the default
                latestRev.ReplicationBehaviorTransient = FileReplicateBehavior.EnsureAvailableBelowThresholdOnly;
                var key = FileReplicationDeviceInfo.GetKeyCirclePlusId(Host.AppID, fmapID);
                FileReplicationDeviceInfo devInfo = null;

                if (clientSettingsStoredReplicationBehavior.TryGetValue(key, out devInfo))
                {
                    latestRev.ReplicationBehaviorTransient = devInfo.FileReplicationBehavior;
                    log.InfoFormat("{0} found a client settings override for baseRevId:{1}  behavior:{2}",
                        MethodInfo.GetCurrentMethod().Name,
                        fmapID, latestRev.ReplicationBehaviorTransient);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, PrintNameVal(() => latestRev), PrintNameVal(() => fmapID));
            }
        }

        /// <summary>
        /// Forgets that the FMAP owning this record was fully synced, so the next pass reloads and
        /// walks that peer FMAP's whole graph even though its cloud MD5 has not changed. A missing
        /// record or cache entry is only logged.
        /// </summary>
        internal void InvalidateFileMapManagerCacheForFmapId(string fmapIdBaseRevision)
        {
            try
            {
                FileRecord latestRev;
                if (GlobalFileRecordList.TryGetValue(fmapIdBaseRevision, out latestRev))
                {
                    var fmapFileName = latestRev.OwningFileMapFileName;

                    lock (m_lockObjForTwoDictionaries)
                    {
                        if (m_fmapGraphFullySyncedForHashcode.Remove(fmapFileName))
                        {
                            log.InfoFormat("BETTERSYNC1 cleared m_fmapGraphFullySyncedForHashcode entry for {0}", fmapFileName);
                        }
                        else
                        {
                            log.WarnFormat("BETTERSYNC1 {0} found there was no cache entry for FMAP '{1}'. Unusual but possibly valid. Normally once an FMAP is fully synced it should be cached. No full sync yet?",
                                MethodInfo.GetCurrentMethod().Name, fmapFileName);
                        }
                    }
                }
                else
                {
                    log.WarnFormat("BETTERSYNC1 {0} found no global file record for FMAP '{1}'. This is really bad",
                        MethodInfo.GetCurrentMethod().Name, fmapIdBaseRevision);

                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => fmapIdBaseRevision)); }
        }

        /// <summary>
        /// Returns the highest-numbered record sharing fileRec's BaseRevisionID. With no match it
        /// returns fileRec itself and logs it; after an exception it returns null.
        /// </summary>
        public FileRecord GetLatestRevision(FileRecord fileRec)
        {
            FileRecord latestRev = null;
            try
            {
                var initialFileRevisionCollection = GlobalFileRecordList.Values.Where(qry => qry.BaseRevisionID == fileRec.BaseRevisionID)
                    .OrderBy(qry => qry.RevisionNumber).ToList();

                if (initialFileRevisionCollection.Count == 0)
                {
                    latestRev = fileRec;
                    EH.StdLog("Developer, something is wrong should never have zero files here", log, 70000, null, true, null, PrintNameVal(() => fileRec));
                }
                else
                {
                    latestRev = initialFileRevisionCollection.Last();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, PrintNameVal(() => fileRec));
            }
            return latestRev;
        }

        bool CheckForDuplicateFilenameDisregardCase(FileRecord fileEntry)
        {
            // multiple active files may share the same name, so every entry is accepted
            bool okToAdd = true;
            return okToAdd;
        }

        /// <summary>
        /// Uploads one record in three steps. Under the FMAP lock it checks the record, remembers
        /// its MD5 and makes a temp copy. Without the lock it uploads the copy. Under the lock
        /// again it marks the record Uploaded, but only if the MD5 has not changed meanwhile. A
        /// record edited during the upload stays not-Uploaded and is sent again with new content on
        /// a later pass.
        /// </summary>
        void UploadProcessSingleFile(string guidFileEntryKey, ref bool uploadedNonPVM)
        {
            var localPathForLogging = string.Empty;
            var localFileToUpload = string.Empty;
            var fileMD5BeforeUpload = string.Empty;
            var cloudFileName = string.Empty;
            var secondDuplicateTempCopy = string.Empty;
            try
            {
                using (var mutex = new PaMutex(MutexForFileMapMgr))
                {
                    if (mutex.OwnsMutex)
                    {
                        // The key came from a snapshot, so the record may have been removed since
                        // then by an FMAP reload.
                        if (GlobalFileRecordList.ContainsKey(guidFileEntryKey))
                        {
                            var fileToUpload = GlobalFileRecordList[guidFileEntryKey]; // reference allows update later
                            // Uploaded records and records already flagged Missing are skipped; a
                            // Missing record is not retried until something clears that flag.
                            if ((!fileToUpload.Uploaded) && (fileToUpload.Missing == false))
                            {
                                // MD5 and cloud name are copied out now because the record may be
                                // replaced in the table while the upload runs unlocked.
                                fileMD5BeforeUpload = fileToUpload.LocalFile_MD5;
                                cloudFileName = fileToUpload.CloudFileName;
                                var localFileFullPath = fileToUpload.GetLocalFullPath(Host);
                                localPathForLogging = localFileFullPath;

                                // create temp copy of file to upload, necessary to keep UploadFile() thread safe
                                secondDuplicateTempCopy = Host.GetCircleInternalTempFileName();
                                // If SafeCopy fails, localFileToUpload stays empty and the upload
                                // step below is skipped for this pass.
                                if (File.Exists(localFileFullPath))
                                {
                                    if (Paths.SafeCopy(localFileFullPath, secondDuplicateTempCopy))
                                    {
                                        localFileToUpload = secondDuplicateTempCopy;
                                    }
                                }
                                else
                                {
                                    // it looks like there is an important file missing, flag it in the filemap
                                    var myFilemap = LoadFilemapForLocalFileRecord(fileToUpload);
                                    // The table record and the FMAP entry are both flagged, and
                                    // the FMAP is saved. Peers treat Missing entries as not
                                    // downloadable, and this device stops trying to upload the
                                    // file.
                                    if (myFilemap != null)
                                    {
                                        var fmapEntry = myFilemap.GetEntryById(fileToUpload.FmapID);
                                        fileToUpload.Missing = fmapEntry.Missing = true;
                                        myFilemap.SaveToDiskUpdateCache(MutexForFileMapMgr, this);
                                    }
                                }
                            }
                        }
                        else
                        {
                            log.WarnFormat("Unable to get FileRecord from Local FMAP for {0} keycount is {1}", guidFileEntryKey, GlobalFileRecordList.Count);
                        }
                    }
                    else
                    {
                        log.WarnFormat("Unable to lock FMAP for entry grab. This is unexpected {0}", this.MutexForFileMapMgr);
                    }
                }
                // no lock needed here
                if (localFileToUpload.Length > 0)
                {
                    // do upload, update record
                    if (!m_Stopped)
                    {
                        log.InfoFormat("FMM-{0} uploading {1} to cloud at {2} -- full path {3}",
                            Host.AppID, Path.GetFileName(localPathForLogging), cloudFileName, localPathForLogging);
                        // Upload happens without the FMAP lock so other FMAP work is not blocked
                        // for the length of the transfer.
                        var t = Host.CloudFS.UploadFile(localFileToUpload, cloudFileName);
                        if (t.Result)
                        {
                            using (var mutex = new PaMutex(MutexForFileMapMgr))
                            {
                                if (mutex.OwnsMutex)
                                {
                                    if (GlobalFileRecordList.ContainsKey(guidFileEntryKey))
                                    {
                                        var fileToUpload = GlobalFileRecordList[guidFileEntryKey]; // reference allows update later
                                        // The record is looked up again because the table may have
                                        // been reloaded during the upload; comparing with the MD5
                                        // captured before the upload catches content saved
                                        // meanwhile.
                                        if (fileToUpload.LocalFile_MD5 != fileMD5BeforeUpload)
                                        {
                                            log.InfoFormat(
                                                "An uploaded file had its MD5 change between upload start and end. The file will not be marked Uploaded. {0}",
                                                fileToUpload.FileName);
                                        }
                                        else
                                        {
                                            var fileMap = LoadFilemapForLocalFileRecord(fileToUpload);
                                            if (fileMap != null)
                                            {
                                                var fmapEntry = fileMap.GetEntryById(fileToUpload.FmapID);
                                                if (fmapEntry != null)
                                                {
                                                    // Record and FMAP entry get the same Uploaded flag
                                                    // and timestamp; the saved FMAP is uploaded later in
                                                    // the same pass by UploadMyFileMaps.
                                                    fileToUpload.Uploaded = fmapEntry.Uploaded = true;
                                                    fileToUpload.UploadTimeUtc = fmapEntry.UploadTimeUtc = G.TimeFix.UtcNow;
                                                    fileMap.SaveToDiskUpdateCache(MutexForFileMapMgr, this);
                                                    log.DebugFormat("File is now marked uploaded to the cloud.  {0}", localPathForLogging);
                                                    // Only non-.pvm uploads trigger the broadcast in
                                                    // UploadMyFiles.
                                                    if (false ==
                                                        Path.GetExtension(fmapEntry.FileName)
                                                            .ContainsInsensitive(".pvm"))
                                                    {
                                                        uploadedNonPVM = true;
                                                    }
                                                }
                                                else
                                                {
                                                    log.WarnFormat(
                                                        "{0} could not LoadFilemapForLocalFileRecord for fileToUpload.fmapID: {1}  File will be reuploaded later",
                                                        MethodInfo.GetCurrentMethod().Name, fileToUpload.FmapID);

                                                }
                                            }
                                            else
                                            {
                                                log.WarnFormat(
                                                    "{0} could not get FileRecord for fileToUpload.fmapID: {1}   File will be reuploaded later",
                                                    MethodInfo.GetCurrentMethod().Name, fileToUpload.FmapID);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        log.WarnFormat("Unable to get FileRecord from global FMAP for {0} keycount is {1}", guidFileEntryKey, GlobalFileRecordList.Count);
                                    }
                                }
                                else
                                {
                                    log.WarnFormat("Unable to lock FMAP for post-upload processing. This is unexpected. File: '{0}' tempFileToUpload:{1}", localPathForLogging, localFileToUpload);
                                }
                            }
                        }
                        else
                        {
                            log.WarnFormat("A file upload failed: {0}", cloudFileName);
                        }
                    }
                    // The temp copy is deleted whether the upload succeeded, failed or was skipped
                    // because of Stop.
                    Paths.SafeDelete(localFileToUpload);
                }
            }
            catch (Exception ex)
            {

                EH.StdLogException(log, ex, PrintNameVal(() => cloudFileName),
                    PrintNameVal(() => fileMD5BeforeUpload), PrintNameVal(() => localFileToUpload), PrintNameVal(() => localPathForLogging));
            }
        }

        /// <summary>
        /// Loads this device's FMAP for the record's topic (not necessarily the FMAP named in
        /// OwningFileMapFileName). Callers treat a null result as a failed load.
        /// </summary>
        private FileMap LoadFilemapForLocalFileRecord(FileRecord fileToUpload)
        {
            FileMap fileMap = null;
            var fmapFullPath = PaConverters.GetMyFmapPathForTopicID(fileToUpload.TopicID, Host);
            if (!BaseDataFile.LoadFromDisk<FileMap>(fmapFullPath, ref fileMap))
            {
                log.ErrorFormat("{0} unable to load fmap for fileToUpload.TopicID:{1} fileToUpload.FileName:{2}  fmapFullPath {3}",
                    MethodInfo.GetCurrentMethod().Name, fileToUpload.TopicID, fileToUpload.FileName, fmapFullPath);
            }
            return fileMap;
        }
        /// <summary>
        /// we grab a key list because we want to not modify the dictionary we are looping through
        /// </summary>
        /// <returns></returns>
        List<string> GrabKeyListFilesOwnedByMe()
        {
            var guidKeysForFileEntries = new List<string>();
            try
            {
                using (var mutex = new PaMutex(MutexForFileMapMgr))
                {
                    if (mutex.OwnsMutex)
                    {
                        // Ownership is compared in lower case against this device's
                        // DeviceProfileID; the FmapIDs are then used as table keys by
                        // UploadProcessSingleFile. If the lock is not obtained, the list is empty
                        // and nothing is uploaded this pass.
                        guidKeysForFileEntries = GlobalFileRecordList.Values.Where(qry =>
                        qry.OwnerID.ToLower() == FendaDorConfig.DeviceProfileID.ToLower()
                        ).Select(qry => qry.FmapID).ToList();
                    }
                    else
                    {
                        log.WarnFormat("Unable to lock FMAP for key list grab. This is unexpected {0}", this.MutexForFileMapMgr);
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
            return guidKeysForFileEntries;
        }

        /// <summary>
        /// Downloads changed SYS files, including peer FMAPs, and only then walks the peer FMAP
        /// graphs. If the cloud listing fails, nothing is downloaded and no completion flags
        /// change.
        /// </summary>
        void DownloadFileSync()
        {
            List<FileDetails> peerSysFilesFromCloud = new List<FileDetails>();
            var et = new ElapsedTimer(MethodInfo.GetCurrentMethod().Name);
            // false here means a full listing, so peer FMAPs are downloaded before they are read
            // below.
            if (DownloadCheckForNewSysFiles(ref peerSysFilesFromCloud, false, et))
            {
                DownloadPeerFiles(peerSysFilesFromCloud);
            }
            else
            {
                log.ErrorFormat("Could not get FMAPs, no file sync will take place for {0}",Host.AppID);
            }
        }

        /// <summary>
        /// Order of work: reload the table from each changed peer FMAP, recompute the totals,
        /// notify listeners, serve queued on-demand downloads, then run the non-attachment pass and
        /// the attachment pass over every SYS file. Graphs whose FMAPs finished both passes are
        /// cached, and the caches are saved. Returns false if any graph failed or a stop cut a pass
        /// short.
        /// </summary>
        bool DownloadPeerFiles(List<FileDetails> allPeerSysFilesFromCloud)
        {
            var syncCompletedForAllFiles = true;

            var count = 0;
            // Do a state machine in order to give priority to non-user-attachments
            // specifically, first loop through the FMAP entries and for each fmap,
            // do the file sync twice -
            // First do a pass where we ignore user attachments
            var peerSyncStageCompletion = new Dictionary<string, PeerSyncStageCompletion>();
            bool fmapUpdated = false;
            foreach (FileDetails peerSysFile in allPeerSysFilesFromCloud)
            {
                // Done for all FMAPs before any file download, so eligibility checks and totals
                // below see the newest peer records.
                UpdateGlobalForSinglePeerFMAP(peerSysFile, ref fmapUpdated);
            }
            // Resets the byte and file counters to what is already on disk before the downloads
            // start adding to them.
            UpdateFileSyncStats();

            FireFmapUpdatedEvent(fmapUpdated);

            // Queued on-demand files go first so a user waiting on one file is not held up by the
            // whole graph walk.
            DownloadOnDemandSyncsFirst();

            // Non-attachments are fully processed across all peers before any user attachment is
            // fetched.
            foreach (PeerSyncType pst in new PeerSyncType[] { PeerSyncType.PeerSyncNonUserAttachments, PeerSyncType.PeerSyncUserAttachments })
            {
                if(pst == PeerSyncType.PeerSyncNonUserAttachments)
                {
                    // completion of the ALL sync
                    this.SyncInfo.SyncState &= ~FileSyncState.FILE_SYNC_STATE_ALL_COMPLETE;

                    // completion of the non-user-attachments sync, part one
                    this.SyncInfo.SyncState &= ~FileSyncState.FILE_SYNC_STATE_NON_USER_ATTACHMENT_COMPLETE;
                    
                }
                foreach (FileDetails peerSysFile in allPeerSysFilesFromCloud)
                {
                    // Tracks, per FMAP file name, which passes finished, so the cache below
                    // records only graphs that completed both.
                    if (peerSyncStageCompletion.ContainsKey(peerSysFile.FileName) == false)
                    {
                        peerSyncStageCompletion[peerSysFile.FileName] = new PeerSyncStageCompletion();
                    }
                    if (m_Stopped)
                    {
                        syncCompletedForAllFiles = false;
                        break;
                    }
                    // breakLoopOnFailure false lets one failed file not stop the rest of that
                    // graph; ignoreThisDeviceFMAP true skips this device's own FMAPs.
                    if (DownloadProcessSinglePeerFmapGraph(peerSysFile, false, true, pst, ref count))
                    {
                        if (pst == PeerSyncType.PeerSyncNonUserAttachments)
                        {
                            peerSyncStageCompletion[peerSysFile.FileName].SyncStageNonUserAttachments = true;
                        }
                        else
                        {
                            peerSyncStageCompletion[peerSysFile.FileName].SyncStageUserAttachments = true;
                        }
                    }
                    else
                    {
                        syncCompletedForAllFiles = false;
                    }
                }
                // This flag carries across passes: a failure in the non-attachment pass also keeps
                // ALL_COMPLETE from being set even if the attachment pass succeeds.
                if (syncCompletedForAllFiles)
                {
                    if (pst == PeerSyncType.PeerSyncNonUserAttachments)
                    {
                        this.SyncInfo.SyncState |= FileSyncState.FILE_SYNC_STATE_NON_USER_ATTACHMENT_COMPLETE;
                    }
                    else
                    {
                        this.SyncInfo.SyncState |= FileSyncState.FILE_SYNC_STATE_ALL_COMPLETE;
                    }
                }
                  
            }
            // an FMAP graph is cached as fully synced only once both passes completed for it
            foreach (FileDetails peerSysFile in allPeerSysFilesFromCloud)
            {
                if (peerSyncStageCompletion.ContainsKey(peerSysFile.FileName) &&
                    peerSyncStageCompletion[peerSysFile.FileName].SyncStageNonUserAttachments == true &&
                    peerSyncStageCompletion[peerSysFile.FileName].SyncStageUserAttachments == true)
                {
                    lock (m_lockObjForTwoDictionaries)
                    {
                        m_fmapGraphFullySyncedForHashcode[peerSysFile.FileName] = peerSysFile.ContentMD5;
                    }
                }
            }
            // Save only; ManageFMapStatusInfo writes each cache file only when its JSON changed
            // since the last write.
            ManageFMapStatusInfo(false, true);

            log.InfoFormat("{0} downloaded {1} fmap entries", MethodBase.GetCurrentMethod().Name, count);
            return syncCompletedForAllFiles;
        }

        /// <summary>
        /// Downloads the queued on-demand files from a snapshot of the queue, so OnDemandSync can
        /// add entries meanwhile. Each id leaves the queue only after a successful download or when
        /// it no longer matches any record; failed downloads stay queued for the next pass.
        /// </summary>
        void DownloadOnDemandSyncsFirst()
        {
            List<string> onDemandCopy = null;
            lock (m_onDemandSyncFiles)
            {
                onDemandCopy = m_onDemandSyncFiles.ToList();
            }
            if (onDemandCopy.Count > 0)
            {
                log.InfoFormat("{0} is about to download {1} files", MethodInfo.GetCurrentMethod().Name, onDemandCopy.Count);
                foreach (var fmapId in onDemandCopy)
                {
                    if (m_Stopped)
                        break;
                    var fileRec = Host.GetGlobalFileRecordFromFMAP(fmapId);
                    // An id with no record cannot ever be downloaded, so it is removed rather than
                    // retried.
                    if (fileRec == null)
                    {
                        log.WarnFormat("{0} found a bogus fmapid, could not get FileRecord ==. {1}", MethodInfo.GetCurrentMethod().Name, fmapId);
                        lock (m_onDemandSyncFiles)
                        {
                            m_onDemandSyncFiles.Remove(fmapId);
                        }
                        continue;
                    }
                    log.InfoFormat("{0} is downloading {1}", MethodInfo.GetCurrentMethod().Name, fileRec.FileName);
                    // Bypasses the pass filter and selective-download rules that
                    // DownloadProcessSingleEntry applies.
                    if (DownloadFromCloudSingleFileRecord(fileRec, "On Demand Sync"))
                    {
                        lock (m_onDemandSyncFiles)
                        {
                            m_onDemandSyncFiles.Remove(fmapId);
                        }
                    }
                }
                log.InfoFormat("{0} DONE", MethodInfo.GetCurrentMethod().Name);
            }
        }

        void FireFmapUpdatedEvent(bool fmapUpdated)
        {
            // this triggers cache refresh in the peer cache. We do this after non user attachments
            // since the user attachments are not sent notifications since there is no need to update
            // the peer cache when they arrive. this should speed the operation of the 
            // app (circle, channels) considerably, since the app will not need to wait until the
            // user attachments are synced into memory
            try
            {
                // Raised only when at least one peer FMAP was reloaded during this pass.
                if (fmapUpdated && Host.FileMapUpdated != null)
                {
                    Host.FileMapUpdated(this, new FileMapUpdatedEventArgs() { AppID = this.Host.AppID });
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => fmapUpdated)); }
        }

        /// <summary>
        /// Reloads one peer FMAP into the table, but only for FMAPs owned by other devices whose
        /// graph is not already cached as fully synced at the current cloud MD5. The local copy was
        /// downloaded earlier in the pass by DownloadCheckForNewSysFiles.
        /// </summary>
        void UpdateGlobalForSinglePeerFMAP(FileDetails peerSysFile, ref bool fmapUpdated)
        {
            string peerSysFileName = peerSysFile.FileName;
            try
            {
                // This device's own FMAPs are skipped because their records were loaded at startup
                // and are rewritten locally.
                if (!PaConverters.GetOwnerIdFromFmapFullPathOrFilename(peerSysFileName).EqualsInsensitiveTrim(FendaDorConfig.DeviceProfileID)
                    && NeedToSyncThisFmap(peerSysFile))
                {
                    // otherwise read the file and proceed
                    string localSysFileToSync = string.Empty;
                    using (new PaMutex(MutexForFileMapMgr))
                    {
                        localSysFileToSync = PaConverters.GetLocalSysFilePathStatic(peerSysFile.FileName, Host);
                        this.UpdateGlobalFmapSingleFile(localSysFileToSync);
                    }
                    // Set after any reload attempt, even one that found the file missing or
                    // unreadable, because the table may have lost records either way.
                    fmapUpdated = true;
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => peerSysFileName)); }
        }


        /// <summary>
        /// Returns false for names without FMAP. An FMAP with no local copy always needs a sync.
        /// Otherwise a sync is needed unless m_fmapGraphFullySyncedForHashcode holds exactly this
        /// cloud ContentMD5 for the name. Example: cached "X.FMAP" with the same MD5 as the listing
        /// gives false; a changed cloud MD5 gives true.
        /// </summary>
        bool NeedToSyncThisFmap(FileDetails peerSysFile)
        {
            bool needToSync = false;
            if (IsFmapFile(peerSysFile.FileName))
            {
                var localFilePath = PaConverters.GetLocalSysFilePathStatic(peerSysFile.FileName, Host);
                if (!File.Exists(localFilePath))
                {
                    needToSync = true;
                    return needToSync;
                }
                // the fmap exists and we already synced all the files
                // in THIS version of the FMAP previously. The FMAPS always have a unique filename
                // for a given state so we can check to see if we can skip it
                needToSync = true;
                var md5InCache = string.Empty;
                bool bExistsInCache = false;
                lock (m_lockObjForTwoDictionaries)
                {
                    bExistsInCache = m_fmapGraphFullySyncedForHashcode.TryGetValue(peerSysFile.FileName, out md5InCache);
                }
                // Equals is case-sensitive here, so the cached and cloud MD5 strings must match
                // exactly.
                if (bExistsInCache && md5InCache.Equals(peerSysFile.ContentMD5))
                {
                    needToSync = false;
                }
            }
            return needToSync;
        }

        /// <summary>
        /// Decides whether a SYS file (looked up by name) or a circle file (looked up by FmapID)
        /// differs from the cloud copy whose MD5 is md5InCloud. A missing SYS file always needs a
        /// sync. Otherwise the cached local MD5 is used if present; if not, the local file is
        /// hashed and cached. A file that cannot be hashed is reported as needing a sync and is not
        /// cached.
        /// </summary>
        bool NeedToSyncThisCloudFile(string sysFileNameOrFmapID, string md5InCloud, bool bIsSysFile)
        {
            bool bNeedToSync = false;

            var localCircleFilePath = string.Empty;
            if (bIsSysFile)
            {
                localCircleFilePath = PaConverters.GetLocalSysFilePathStatic(sysFileNameOrFmapID, Host);
                if (!File.Exists(localCircleFilePath))
                {
                    bNeedToSync = true;
                    return bNeedToSync;
                }
            }
            else // circle file needs to get the fmap to get the filename
            {
                FileRecord fileRec = null;
                // An FmapID absent from the table leaves the path empty, and the result is then
                // decided by the cache alone or stays true.
                if (GlobalFileRecordList.TryGetValue(sysFileNameOrFmapID, out fileRec))
                {
                    localCircleFilePath = fileRec.GetLocalFullPath(Host);
                }
                else
                {
                    log.WarnFormat("{0} did not find an FMAP entry {1}",
                        MethodInfo.GetCurrentMethod().Name, sysFileNameOrFmapID);
                }
            }
            bNeedToSync = true;
            // JUST-IN-TIME added to prevent peers seeing locked>unlocked flickering due to not being able to compute MD5
            // on the disk file
            var md5OnDisk = string.Empty;
            bool bRetrievedFromCache = false;
            lock (m_lockObjForTwoDictionaries)
            {
                bRetrievedFromCache = m_cloudFileLocalDiskMD5.TryGetValue(sysFileNameOrFmapID, out md5OnDisk);
            }
            // A cached value wins over the disk even if the file has since changed or vanished;
            // only ClearMD5Cache or a new download replaces it.
            if (bRetrievedFromCache)
            {
                if (md5OnDisk.Equals(md5InCloud))
                {
                    bNeedToSync = false;
                }
            }
            else if (localCircleFilePath.NotNullEmpty())
            {
                // Hashing is only attempted when a path is known; the result is cached under the
                // same key the caller passed, name or FmapID.
                md5OnDisk = HashCrc32.GetAzureMD5(localCircleFilePath);
                if (md5OnDisk.NotNullEmpty())
                {
                    lock (m_lockObjForTwoDictionaries)
                    {
                        m_cloudFileLocalDiskMD5[sysFileNameOrFmapID] = md5OnDisk;
                    }
                    if (md5OnDisk == md5InCloud)
                    {
                        bNeedToSync = false;
                    }
                }
            }
            return bNeedToSync;
        }

        /// <summary>
        /// Walks one peer FMAP's entries for one pass and downloads those that need it. The FMAP is
        /// read from its local copy, so it must already have been downloaded. Returns false if any
        /// entry failed or the walk was cut short by stop or shutdown. filesDownloaded counts every
        /// entry that returned true, including entries skipped by the pass filter or already
        /// current.
        /// </summary>
        bool DownloadProcessSinglePeerFmapGraph(FileDetails peerSysFile, bool breakLoopOnFailure,
            bool ignoreThisDeviceFMAP,
            PeerSyncType syncType, ref int filesDownloaded, bool Hack1823_ExemptSelectiveDownload=false)
        {
            bool syncCompletedForAllFiles = true;
            try
            {
                if (NeedToSyncThisFmap(peerSysFile))
                {
                    string localSysFileToSync = PaConverters.GetLocalSysFilePathStatic(peerSysFile.FileName, Host);

                    // <ignoreDeviceFMAP> our own device will have already synced to bootstrap this session,
                    // so its FMAP can be skipped when requested
                    var strFmapOwnerDeviceID = PaConverters.GetOwnerIdFromFmapFullPathOrFilename(peerSysFile.FileName);
                    // Own FMAPs are walked only when ignoreThisDeviceFMAP is false, as in the
                    // rejoin path.
                    if (!ignoreThisDeviceFMAP || !strFmapOwnerDeviceID.EqualsInsensitiveTrim(FendaDorConfig.DeviceProfileID))
                    {

                        var txtFileMap = File.ReadAllText(localSysFileToSync);
                        var peerFileMap = JsonConvert.DeserializeObject<FileMap>(txtFileMap);
                        // Older FMAPs are skipped without counting as failures, so they do not
                        // block the ALL_COMPLETE flags.
                        if (peerFileMap.FormatRevision >= FileMapManager.MIN_FORMAT_VERSION)
                        {
                            var filesToAddFromFmap = peerFileMap.Files.Values.ToList();

                            foreach (FileRecord entryToEvaluateForDownload in filesToAddFromFmap)
                            {
                                if (m_Stopped || ClientShared.ShuttingDown)
                                {
                                    syncCompletedForAllFiles = false;
                                    break;
                                }
                                // Hack1823_ExemptSelectiveDownload is passed through so the rejoin
                                // path downloads every file regardless of size or replication
                                // settings.
                                if (!DownloadProcessSingleEntry(entryToEvaluateForDownload, syncType, Hack1823_ExemptSelectiveDownload))
                                {
                                    syncCompletedForAllFiles = false;
                                    if (breakLoopOnFailure)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    ++filesDownloaded;
                                }

                            }
                        }
                        else
                        {
                            // no big deal things sync eventually
                            log.WarnFormat("Skipping peer FMAP is too old at v{0} ==> {1}",
                                peerFileMap.FormatRevision, peerSysFile.FileName);
                        }
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => peerSysFile.FileName)); }

            return syncCompletedForAllFiles;
        }


        /// <summary>
        /// Pure name test: any file name containing FMAP counts, with the check done through
        /// ContainsInsensitiveTrim.
        /// </summary>
        public static bool IsFmapFile(string fileName)
        {
            bool isMapFile = fileName.ContainsInsensitiveTrim("FMAP");

            return isMapFile;
        }

        /// <summary>
        /// An entry is downloadable only if it is not Missing, is Uploaded and its base is not
        /// deleted. It must then pass the selective-download rules unless the exemption flag is
        /// set. An exception gives false.
        /// </summary>
        bool IsEntryEligibleForDownload(FileRecord entry, bool Hack1823_ExemptSelectiveDownload=false)
        {
            bool eligible = false;
            try
            {
                var localFilePath = entry.GetLocalFullPath(Host);

                bool isDeleted = IsFileDeleted(entry);
                // Entries not yet marked Uploaded by their owner are skipped, since their cloud
                // content may not exist yet; the owner's next FMAP upload carries the flag.
                if ((entry.Missing) || (entry.Uploaded == false) || (isDeleted))
                {
                    EH.LogOnce(log,1440, false, 40000, 
                        "Not downloading FMAP entry '{0}' due to status flags: Missing:{1} Uploaded:{2} Deleted:{3}  LOGGED ONCE PER DAY",
                        entry.FileName, entry.Missing, entry.Uploaded, isDeleted);
                    return false;
                }

                if (Hack1823_ExemptSelectiveDownload)
                {
                    eligible = true;
                }
                else
                {
                    eligible = SelectiveDownloadIsFileEligible(entry);
                }

            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => entry)); }
            return eligible;
        }

        /// <summary>
        /// Applies the replication setting to user attachments shown in documents on platforms
        /// reporting SelectiveDownloadAware; every other entry stays eligible. An exception also
        /// leaves the entry eligible.
        /// </summary>
        bool SelectiveDownloadIsFileEligible(FileRecord entry)
        {
            bool eligible = true;
            try
            {

                // The capability is tested as a bit flag, so the platform may report other
                // capabilities alongside it.
                if ((ClientShared.Instance.PlatformSpecificHandler.GetPlatformCapabilities() & PlatformCapability.SelectiveDownloadAware)
                    == PlatformCapability.SelectiveDownloadAware)
                {
                    if (entry.UserCircleAttachment && entry.ShowInDocuments)
                    {
                        var replicationBehavior = FileReplicateBehavior.EnsureAvailableBelowThresholdOnly;
                        // read client settings instead
                        using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                        {
                            FileReplicationDeviceInfo devInfo = null;

                            // Settings are keyed by host AppID plus base revision id, so one
                            // choice covers every revision of the file; they are read under the
                            // settings mutex.
                            if (FendaDorConfig.Settings.FileReplicationBehaviorThisDevice.TryGetValue(FileReplicationDeviceInfo.GetKeyCirclePlusId(Host.AppID, entry.BaseRevisionID), out devInfo))
                            {
                                replicationBehavior = devInfo.FileReplicationBehavior;
                            }
                        }
                        if (replicationBehavior== FileReplicateBehavior.EnsureAvailableBelowThresholdOnly)
                        {
                            // Strictly greater: with a threshold of 10,000,000 bytes a file of
                            // exactly that size is still eligible, and one byte more is not.
                            if (entry.FileSize > FendaDorConfig.GetFileReplicationThresholdForAlwaysReplicateBytesSafe())
                            {
                                eligible = false;
                                EH.LogOnce(log, 300, false, 40000,
                                    "{0} found that file {1} with size {2} is ineligible for download at this time. LOGONCE 300",
                                    MethodInfo.GetCurrentMethod().Name, entry.FileNameWithRevisionNumber(), entry.FileSize);
                            }
                        }
                        else if (replicationBehavior== FileReplicateBehavior.EnsureNotKeptOnDevice)
                        {
                            eligible = false;
                        }
                        else if (replicationBehavior == FileReplicateBehavior.Indeterminate)
                        { 
                            // An Indeterminate setting is logged but leaves the file eligible.
                            log.WarnFormat("{0} found an indeterminate record - possible programmer error - for file {1}",
                                MethodInfo.GetCurrentMethod().Name, entry.ToString());
                        }
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => entry)); }
            return eligible;
        }

        /// <summary>
        /// Decides whether one FMAP entry must be downloaded in this pass and downloads it. Entries
        /// that belong to the other pass, are not eligible, or whose local MD5 already matches
        /// return true so they do not count as failures. Only a failed download or an exception
        /// returns false.
        /// </summary>
        bool DownloadProcessSingleEntry(FileRecord entry, PeerSyncType syncType, bool Hack1823_ExemptSelectiveDownload=false)
        {
            bool syncCompletedForAllFiles = false;
            try
            {
                // pick which files are indicated by the pass of the peersync we are on
                if ((syncType == PeerSyncType.PeerSyncNonUserAttachments && entry.UserCircleAttachment)
                    || (syncType == PeerSyncType.PeerSyncUserAttachments && entry.UserCircleAttachment == false))
                {
                    // For example, a user attachment during the non-attachment pass is left for
                    // the second pass and counts as done here.
                    syncCompletedForAllFiles = true;
                    return syncCompletedForAllFiles;
                }

                bool needToSyncFile = true; // for example if the MD5 has not changed a new session can be skipped.
                var localFilePath = entry.GetLocalFullPath(Host);

                if (!IsEntryEligibleForDownload(entry, Hack1823_ExemptSelectiveDownload))
                {
                    syncCompletedForAllFiles = true;
                    return syncCompletedForAllFiles;
                }

                var reasonToDownload = string.Empty;
                if (File.Exists(localFilePath))
                {
                    // The entry's LocalFile_MD5 is the owner's hash of its copy, compared against
                    // this device's cached or freshly computed hash keyed by FmapID.
                    needToSyncFile = NeedToSyncThisCloudFile(entry.FmapID, entry.LocalFile_MD5, false);
                    if (needToSyncFile)
                    {
                        // After the check above the cache normally holds the hash it compared; the
                        // placeholder text only shows in the log when nothing was cached.
                        var cachedLocalFileMD5 = "not-present-locally";
                        lock (m_lockObjForTwoDictionaries)
                        {
                            m_cloudFileLocalDiskMD5.TryGetValue(entry.FmapID, out cachedLocalFileMD5);
                        }
                        reasonToDownload = string.Format("MD5 mismatch: local:{0}  cloud:{1}",
                            cachedLocalFileMD5, entry.LocalFile_MD5);
                    }
                }
                else
                {
                    reasonToDownload = string.Format("File does not exist locally: {0}", localFilePath);
                }
                if (needToSyncFile)
                {
                    // Reason text only feeds the log inside DownloadFromCloudSingleFileRecord.
                    syncCompletedForAllFiles = DownloadFromCloudSingleFileRecord(entry, reasonToDownload);
                }
                else
                {
                    // this happens when the sync happens before the PVM 
                    // has been uploaded from a lock device before we can even update
                    // the fmap. Ongoing monitoring of large rev chains will potentially
                    // support closing this gap #1848
                    syncCompletedForAllFiles = true;

                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => entry)); }
            return syncCompletedForAllFiles;
        }

        /// <summary>
        /// Downloads one file record and installs it at its local path. Along the way it publishes
        /// the current download in SyncInfo and m_fmapIdDownloadingNow, sets the file's last-write
        /// time from the record, caches the new local MD5 and raises host events. Returns true only
        /// when the copy into place succeeded.
        /// </summary>
        bool DownloadFromCloudSingleFileRecord(FileRecord fileRec, string dlReason)
        {
            bool syncCompletedForAllFiles = false;
            // we have to log download attempts since otherwise we will download all our
            // own files via the FMAP logic... this is restricted to when
            // the entire graph is iterated, so not a biggie
            var localFilePath = fileRec.GetLocalFullPath(Host);
            log.InfoFormat("FMM-{0} Downloading peer file {1} Size:{2} Filename/rev:{3} Reason:{4} CloudFile:{5} Peer:{6} fullPath:{7}",
                Host.AppID, Path.GetFileName(localFilePath), fileRec.FileSize.GetFriendly(),
                fileRec.FileNameWithRevisionNumber(), dlReason,
                fileRec.CloudFileName, fileRec.OwningFileMapFileName, localFilePath);

            // Sets the status shown by GetOnDemandSyncStatus and raises the status event before
            // the transfer starts.
            UpdateStatsCurrentDownload(fileRec);
            m_fmapIdDownloadingNow = fileRec.FmapID;
            // action
            var etOneFileDownload = new ElapsedTimer(fileRec.FileName);

            //  --------  download the file
            Task<dtoResult> dlFileTask = Host.CloudFS.DownloadFile(fileRec.CloudFileName, fileRec.FmapID);
            // Result blocks until the download task ends; StringData1 of a successful result holds
            // the temporary downloaded file's path.
            if (dlFileTask.Result.Result)
            {
                var nDlTimeMs = etOneFileDownload.ElapsedMsRaw;
                var fiDLed = new FileInfo(dlFileTask.Result.StringData1);
                log.InfoFormat("{0} FMAPDL ==>{1}<== time:{2} recordSize:{3}  actualSize:{4}",
                    MethodInfo.GetCurrentMethod().Name,
                    fileRec.FileName, nDlTimeMs.MillisecondsToHoursMinutesSeconds(),
                    fileRec.FileSize, fiDLed.Length);
                
                // The record's LastModTimeUTC becomes the file's last-write time, so the fresh
                // copy matches the cloud FMAP and is not treated as locally changed.
                if (CopyDownloadedFileToDestination(dlFileTask, localFilePath, fileRec.LastModTimeUTC, false))
                {
                    lock (m_lockObjForTwoDictionaries)
                    {
                        // The hash of what actually landed on disk is cached, not the FMAP's
                        // value, so a file that changed in the cloud since the FMAP was written is
                        // compared truthfully next pass.
                        m_cloudFileLocalDiskMD5[fileRec.FmapID]= HashCrc32.GetAzureMD5(localFilePath);
                        if (m_cloudFileLocalDiskMD5[fileRec.FmapID] != fileRec.LocalFile_MD5)
                        {
                            log.WarnFormat("#1100 {0} found that the MD5 of the downloaded file differed from FMAP entry. Is this a PVM (e.g. ever-changing file?) This might be because cloud file changed between FMAP fetch and file downloadL {1}",
                                MethodInfo.GetCurrentMethod().Name, fileRec);
                        }
                    }

                    // notification of change for search index
                    Host.FireEvents(localFilePath, fileRec.FmapID);
                    UpdateStatsForPeerDownload(fileRec);
                    syncCompletedForAllFiles = true;
                }
            }
            else
            {
                log.WarnFormat("{0} dlFileTask got a failure result for {1}\r\n{2}",
                    MethodBase.GetCurrentMethod().Name, fileRec, dlFileTask.Result.MessageText);
            }
            // Current-download state is cleared after success or failure alike.
            m_fmapIdDownloadingNow = string.Empty;
            UpdateStatsCurrentDownload(null);

            return syncCompletedForAllFiles;
        }

        // a local filemap corresponds to a topic/circle. He sends his FMAPs always 
        // for all of his topics/circles. Further the FMAP itself persists at the cloud regardless
        // of leaving a topic/circle, requiring a check to not rejoin something we left
        void DownloadCheckForDeletedPeers(List<FileDetails> peerSysFilesFromCloud)
        {
            try
            {
                // build a list of the cloud Fmaps
                HashSet<string> cloudFmaps = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                // Names are held in a case-insensitive set so cloud and local spellings that
                // differ only in case still match.
                foreach (var fd in peerSysFilesFromCloud)
                {
                    if (IsFmapFile(fd.FileName))
                    {
                        cloudFmaps.Add(fd.FileName);
                    }
                }

                // get a list of the peers we have accepted + the NOFOLDER options
                var peersSysFolders = new List<string>();
                // Folders of every public channel are included whether or not this device is a
                // member, plus the folder for an empty topic id.
                var listChannels = Host.SoMgr.GetPublicChannelInfoMemberOrNot();
                foreach (var jc in listChannels)
                {
                    peersSysFolders.Add(PaConverters.GetSysFolderForCircleOrTopic(this.Host, jc.ID));
                }
                peersSysFolders.Add(PaConverters.GetSysFolderForCircleOrTopic(this.Host, string.Empty));


                // check the local filesystem fmaps - if there are any fmaps we dont have cloud FMAPS,
                // the device left the circle/islandchannel but the file remains. We dont know which files
                // are unique to this FMAP since we didnt load it and it is in no way referenced by the file map
                // thus doing a delete here is very expedient
                foreach (var sysFolder in peersSysFolders)
                {
                    // GetFiles throws on a missing folder, which ends the whole scan through the
                    // catch below and leaves the remaining folders unchecked.
                    string[] fileEntries = Directory.GetFiles(sysFolder);
                    foreach (string fmap in fileEntries)
                    {
                        // make sure we're not compring with bogus rubbish like #thumbs.db
                        if (IsFmapFile(fmap) && false == fmap.ContainsInsensitive(FendaDorConfig.DeviceProfileID)
                            && !cloudFmaps.Contains(Path.GetFileName(fmap)))
                        {
                            log.WarnFormat("A local FMAP was found with no corresponding cloud FMAP. Deleting it. {0}", fmap);
                            // Only peer FMAPs are deleted; any path containing this device's
                            // DeviceProfileID is kept even when the cloud has no copy.
                            Paths.SafeDelete(fmap);
                            peerSysFilesFromCloud.RemoveAll(q => q.FileName == Path.GetFileName(fmap));
                        }
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
        }
        #region backgroundsync

        /// <summary>
        /// Fetches changed non-FMAP SYS files right away, without walking graphs. It runs under the
        /// file-sync mutex, so it is skipped (returning false) while a pass holds it. The download
        /// runs on a separate task that this thread waits for; ret is true only when the cloud
        /// listing succeeded.
        /// </summary>
        public bool DownloadQuickSyncSysFiles(bool forceClearLock = false)
        {
            bool ret = false;

            log.InfoFormat("IMPORTANT: {0}-{1} pre-loading SYS files from cloud",
                   MethodInfo.GetCurrentMethod().Name, Host.AppID);
            var et = new ElapsedTimer($"{MethodInfo.GetCurrentMethod().Name}-{Host.AppID}");
            // PaMutex.ResetMutex on the sync name runs first when forceClearLock is set.
            if (forceClearLock)
                PaMutex.ResetMutex(GetFileSyncMutexName());
            using (var mutex = new PaMutex(GetFileSyncMutexName(), PaConstants.Threading.MUTEX_SHORT_WAIT, false))
            {
                if (mutex.OwnsMutex)
                {
                    Task.Factory.StartNew( ()=> { 
                        List<FileDetails> sysFileList = new List<FileDetails>();
                        ret = DownloadCheckForNewSysFiles(ref sysFileList, true, et);
                    }
                    ).Wait();

                }
                else
                {
                    log.InfoFormat("{0} failed to get mutex, another sync must be in progress: {1}",
                        MethodInfo.GetCurrentMethod().Name, GetFileSyncMutexName());
                }
            }
            et.ElapsedMs("done");
            return ret;
        }

        /// <summary>
        /// this is an upsert method that assumes you just need to do a download,
        /// you are not responsible for any up sync check
        /// </summary>
        /// <returns></returns>
        internal bool RejoinFetchCloudFilesForThisDevice()
        {
            // Rebuilds this device's own files from the cloud. It downloads this device's SYS
            // files that differ locally, then walks each through both passes with own-FMAP and
            // selective-download exclusions turned off. Any failure or shutdown makes the result
            // false.
            bool successful = false;
            int downloadCount = 0;
            try
            {
                log.InfoFormat("{0} for circle {1}", MethodInfo.GetCurrentMethod().Name, Host.AppID);

                var strandedFMAPsForThisDevice = new List<FileDetails>();
                // A failed listing or any failed SYS download skips the walk entirely.
                successful = RejoinDownloadFMAPs(ref strandedFMAPsForThisDevice);
                if (successful)
                {
                    if (strandedFMAPsForThisDevice.Count > 0)
                    {
                        log.InfoFormat(
                            "{0} there are {1} strandedFMAPsForThisDevice, now we will download each of these and the files within",
                            MethodInfo.GetCurrentMethod().Name, strandedFMAPsForThisDevice.Count);

                        ClientShared.Instance.RaiseOnRejoinFileSyncStart(Host);
                        // remove pubkey filemap if there
                        string myPubKeyFile = PaConstants.DataFiles.PubKeyFileNameForDeviceProfileID(FendaDorConfig.DeviceProfileID);
                        // The record for this device's public-key file is removed from the table
                        // (found by name, ignoring case) so the walk does not process it as an
                        // ordinary file.
                        var bogusPubkeyFileRec = this.GlobalFileRecordList.Values.Where(qry => qry.FileName.EqualsInsensitive(myPubKeyFile)).FirstOrDefault();
                        if (bogusPubkeyFileRec != null)
                        {
                            FileRecord frec = null;
                            if (this.GlobalFileRecordList.TryRemove(bogusPubkeyFileRec.FmapID, out frec))
                            {
                                log.InfoFormat("{0} cache-cleared the bogus pubkey during rejoin {1}", MethodInfo.GetCurrentMethod().Name, frec.FmapID);
                            }
                            else
                            {
                                log.WarnFormat("{0} failed to find the bogus pubkey durimg rejoin {1}", MethodInfo.GetCurrentMethod().Name, myPubKeyFile);
                            }
                        }
                    }
                    // This path sets IN_PROGRESS itself because it does not go through
                    // FileSyncRoutine.
                    this.SyncInfo.SyncState |= FileSyncState.FILE_SYNC_STATE_SYNC_IN_PROGRESS;
                    foreach (PeerSyncType pst in new PeerSyncType[] { PeerSyncType.PeerSyncNonUserAttachments, PeerSyncType.PeerSyncUserAttachments })
                    {
                        if (pst == PeerSyncType.PeerSyncNonUserAttachments)
                        {
                            // completion of the ALL sync
                            this.SyncInfo.SyncState &= ~FileSyncState.FILE_SYNC_STATE_ALL_COMPLETE;
                            // completion of the non-user-attachments sync, part one
                            this.SyncInfo.SyncState &= ~FileSyncState.FILE_SYNC_STATE_NON_USER_ATTACHMENT_COMPLETE;
                        }
                        foreach (FileDetails peerSysFile in strandedFMAPsForThisDevice)
                        {
                            if (ClientShared.ShuttingDown)
                            {
                                log.InfoFormat("{0} for circle {1} app is shutting down failing process", MethodInfo.GetCurrentMethod().Name, Host.AppID);
                                successful = false;
                                break;
                            }
                            // breakLoopOnFailure true stops a graph at its first failed file; the
                            // break below leaves only the current pass, so the attachment pass
                            // still runs after a failed non-attachment pass.
                            if (DownloadProcessSinglePeerFmapGraph(peerSysFile, true, false, pst,
                                ref downloadCount, Hack1823_ExemptSelectiveDownload: true) == false)
                            {
                                log.InfoFormat("{0} for circle {1} an FMAP download failed, failing process for {2}", MethodInfo.GetCurrentMethod().Name, Host.AppID, peerSysFile.FileName);
                                successful = false;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                successful = false;
                EH.StdLogException(log, ex);
            }
            log.InfoFormat("{0} for circle {1} returning {2}.  FMAP entries downloaded:{3}",
                MethodInfo.GetCurrentMethod().Name, Host.AppID, successful.ToString(), downloadCount);
            return successful;
        }

        /// <summary>
        /// Lists every cloud SYS file for this device and downloads each one that differs locally,
        /// stopping at the first failure. The list is returned through the ref parameter even when
        /// a download fails. Shutdown at any point makes the result false.
        /// </summary>
        private bool RejoinDownloadFMAPs(ref List<FileDetails> strandedFMAPsForThisDevice)
        {
            var successful = false;
            try
            {
                var deviceProfID = FendaDorConfig.DeviceProfileID;
                // For a DeviceProfileID of "AB12" this gives the filter "SYS.AB12", without
                // lower-casing, unlike the FMAP filter in AzureFetchMyFmapDetails.
                var listOnlyOurShares = string.Format("{0}.{1}", "SYS", deviceProfID);
                var t10 = Host.CloudFS.GetFileList(listOnlyOurShares);
                if (t10.Result != null)
                {
                    strandedFMAPsForThisDevice = t10.Result;
                    log.InfoFormat("{0} found {1} files in cloud filtering by this device: {2}",
                        MethodInfo.GetCurrentMethod().Name, strandedFMAPsForThisDevice.Count,
                        listOnlyOurShares);

                    successful = true;
                    foreach (var fileDetail in strandedFMAPsForThisDevice)
                    {
                        if (ClientShared.ShuttingDown)
                            break;
                        // Non-FMAP or foreign-owned entries come back true, so they are skipped
                        // without failing the rejoin.
                        if (!RejoinDownloadSingleStrandedFmapOnlyForThisDevice(deviceProfID, fileDetail))
                        {
                            log.WarnFormat("{0} failed to process a single FMAP for this device {1}", MethodInfo.GetCurrentMethod().Name,
                                fileDetail.FileName);
                            successful = false;
                            break;
                        }
                    }
                }
                else
                {
                    log.WarnFormat("{0} failed to get file list for FMAPs - {1}",
                        MethodInfo.GetCurrentMethod().Name, listOnlyOurShares);
                }

                if (ClientShared.ShuttingDown)
                {
                    log.WarnFormat("{0} failed due to shutting down", MethodInfo.GetCurrentMethod().Name);
                    successful = false;
                }
            }
            catch (Exception ex)
            {
                successful = false;
                EH.StdLogException(log, ex);
            }

            return successful;
        }

        /// <summary>
        /// Downloads one of this device's SYS FMAPs if it is absent locally or its MD5 differs from
        /// the cloud, then reloads its records and raises host events. Files that fail the owner or
        /// name checks are logged and reported as success so the caller keeps going.
        /// </summary>
        private bool RejoinDownloadSingleStrandedFmapOnlyForThisDevice(string thisDeviceProfileID,
            FileDetails fileDetail)
        {
            bool successful = false;
            bool needDownload = false;
            string sysFileName = fileDetail.FileName;
            string sysPath = string.Empty;
            bool bCheckPassed = true;

            //guard against extraneous stuff: SYS files , and the FMAP only
            var ownerId = PaConverters.GetOwnerIdFromFmapFullPathOrFilename(sysFileName);
            if (!ownerId.EqualsInsensitive(thisDeviceProfileID))
            {
                EH.StdLog("SYS file was not as expected, should be owner of this device", log, 70000, null, true, null,
                    PrintNameVal(() => ownerId), PrintNameVal(() => sysFileName), PrintNameVal(() => thisDeviceProfileID));
                bCheckPassed = false;
                successful = true; // still a success since more is to be processed by the platform
            }
            if ( bCheckPassed && !sysFileName.ContainsInsensitiveTrim("FMAP"))
            {
                bCheckPassed = false;
                EH.StdLog("SYS file was not as expected, should have FMAP component", log, 70000, null, true, null,
                    PrintNameVal(() => sysFileName));
                successful = true; // still a success since more is to be processed by the platform
            }
            if (bCheckPassed)
            {
                UsefulFunctions.GuidLowerCaseCheck(ownerId);
                // if we have a stranded SYS folder, we need to go about downloading a file if we do not have it locally. This is unlike
                // the case of being a member of any circle where we just need a graph sync
                sysPath = PaConverters.GetLocalSysFilePathStatic(sysFileName, Host);
                // The local file is hashed directly rather than through the MD5 cache, so a stale
                // cache entry cannot hide a difference during rejoin.
                if (File.Exists(sysPath))
                {
                    // check the MD5, if it is different, download the file, 
                    string localMd5 = HashCrc32.GetAzureMD5(sysPath);
                    if (localMd5 != fileDetail.ContentMD5)
                    {
                        needDownload = true;
                        log.InfoFormat("circle {4} SYS file in cloud has MD5 ->{0}<- different than local {1}, will be fetched. AzureFD:{2}  LFMAP:{3}",
                            fileDetail.ContentMD5, localMd5,
                            fileDetail.FileName,
                            Path.GetFileName(sysPath), Host.AppID);
                    }
                    else
                    {
                        log.DebugFormat("circle {1} SYS file is unchanged in cloud for {0}", sysPath, Host.AppID);
                        successful = true;
                    }
                }
                else
                {
                    needDownload = true; // otherwise we just download it - wont get run multiple times except on rejoin for this similarly
                                         // circumstanced device
                }
            }
            if (needDownload)
            {
                var dlFileTask = Host.CloudFS.DownloadFile(sysFileName, string.Empty);
                // The result reflects only the copy into place; the reload and events below still
                // run when the copy failed.
                successful = CopyDownloadedFileToDestination(dlFileTask, sysPath, null, false);
                using (new PaMutex(MutexForFileMapMgr))
                {
                    UpdateGlobalFmapSingleFile(sysPath);
                }

                Host.FireEvents(sysPath, string.Empty);
            }

            return successful;
        }

        /// <summary>
        /// Lists every cloud SYS file, filters out unsafe or unwanted names, and downloads those
        /// whose local MD5 differs, caching the new hash and raising host events. On success it
        /// also sets PEER_FMAP_COMPLETE for full listings and runs the MPF checks. Returns true
        /// whenever the listing itself succeeded, even if single downloads failed or Stop cut the
        /// loop short.
        /// </summary>
        private bool DownloadCheckForNewSysFiles(ref List<FileDetails> allPeerSysFiles, bool bSkipFMAPs, ElapsedTimer et)
        {
            bool successful = false;

            try
            {
                var t10 = Host.CloudFS.GetFileList("SYS");
                if (t10.Result != null)
                {
                    allPeerSysFiles = t10.Result;
                    var totalGetFilelistTimeMs = et.ElapsedMsRaw;
                    int filesCount = 0;
                    int filesToSyncCount = 0;

                    foreach (FileDetails peerSysFile in allPeerSysFiles)
                    {
                        ++filesCount;
                        if (m_Stopped)
                            break;
                        bool bFileNeedsSync = false;
                        string cloudFileInSysFolder = peerSysFile.FileName;
                        bool bSanityCheckPassed = true;
                        bool bIsSesg = false;

                        //
                        // guard against extraneous stuff: SYS files
                        var ownerId = PaConverters.GetOwnerIdFromFmapFullPathOrFilename(cloudFileInSysFolder);
                        // The owner id is parsed from the file name; names without a GUID owner
                        // are skipped.
                        if(!ownerId.IsGuid())
                        {
                            log.WarnFormat("SYS File has no owner prefix: {0}", cloudFileInSysFolder);
                            bSanityCheckPassed = false;
                        }
                        // Computed before the FMAP test because only FMAPs use it; this device's
                        // other SYS files are still compared and downloaded.
                        bool bIsOurDevice = ownerId.EqualsInsensitiveTrim(FendaDorConfig.DeviceProfileID);

                        // this is where we should be skipping SYS.our device's FMAPs.
                        if (cloudFileInSysFolder.ContainsInsensitiveTrim("FMAP"))
                        {
                            // This device's FMAPs are never downloaded over the local ones, and
                            // the quick path skips every FMAP.
                            if (bIsOurDevice)
                            {
                                bSanityCheckPassed = false;
                            }
                            if (bSkipFMAPs)
                            {
                                bSanityCheckPassed = false;
                            }
                        }
                        else if (HasSharedFileComponent(cloudFileInSysFolder))
                        {
                            // SETG and MPF names are passed to CopyDownloadedFileToDestination
                            // with its isSysFile flag set.
                            bIsSesg = true;
                        }

                        // NTF files are accepted only when their owner id equals this host's
                        // master profile id; with no master profile loaded they are skipped.
                        if (cloudFileInSysFolder.ToUpper().EndsWith("NTF"))
                        {
                            var masterPf = this.Host.MasterProfile();
                            if (masterPf == null)
                            {
                                log.WarnFormat("{0} the current host MPF was null", MethodBase.GetCurrentMethod().Name);
                                bSanityCheckPassed = false;
                            }
                            else if (!ownerId.EqualsInsensitiveTrim(masterPf.MasterProfileID))
                            {
                                // the owner didnt match the ID in the filename
                                bSanityCheckPassed = false;
                            }
                        }
                        if (bSanityCheckPassed)
                        {
                            UsefulFunctions.GuidLowerCaseCheck(ownerId);
                            // Looked up and cached under the bare SYS file name, not an FmapID.
                            bFileNeedsSync = this.NeedToSyncThisCloudFile(peerSysFile.FileName, peerSysFile.ContentMD5, true);
                        }
                        if (bFileNeedsSync)
                        {
                            ++filesToSyncCount;
                            var dlFileTask = Host.CloudFS.DownloadFile(cloudFileInSysFolder, string.Empty);
                            var localSysFile = PaConverters.GetLocalSysFilePathStatic(cloudFileInSysFolder, Host);
                            if (CopyDownloadedFileToDestination(dlFileTask, localSysFile, null, bIsSesg))
                            {
                                lock (m_lockObjForTwoDictionaries)
                                { 
                                    m_cloudFileLocalDiskMD5[peerSysFile.FileName] = HashCrc32.GetAzureMD5(localSysFile);
                                }
                                Host.FireEvents(localSysFile, string.Empty);
                            }
                        }
                    }

                    if (filesCount > 0)
                    {
                        // Example: a 900 ms listing returning 30 files gives 30 ms per entry; the
                        // process time is the rest of the timer's elapsed time.
                        var avgGetFilelistTimeMs = totalGetFilelistTimeMs / filesCount; // last files count
                        var remainingTimeForCpu = et.ElapsedMsRaw - totalGetFilelistTimeMs;
                        log.InfoFormat("{0}-{1} had to sync {2} out of {3} sys files bSkipFMAPs:{7} FileListGet:{4} ms  FileListPerEntry:{5} ms  Time to process:{6} ms",
                            MethodInfo.GetCurrentMethod().Name, Host.AppID, filesToSyncCount, filesCount, totalGetFilelistTimeMs, avgGetFilelistTimeMs, remainingTimeForCpu,
                            bSkipFMAPs);
                    }
                    // Only a full listing that included peer FMAPs sets the peer-FMAP-complete
                    // flag.
                    if (!bSkipFMAPs)
                    {
                        SyncInfo.SyncState |= FileSyncState.FILE_SYNC_STATE_PEER_FMAP_COMPLETE;
                    }
                    // Runs on both quick and full listings; it stops itself once the MPF is
                    // confirmed.
                    CheckMissingMasterProfile(allPeerSysFiles);
                    if (!bSkipFMAPs)
                    {
                        // Roster and device checks are left out of the quick path and run only on
                        // full listings.
                        EnsureMasterProfileCheckForRemoved();
                    }
                   successful = true;
                }
                else
                {
                    log.WarnFormat("{0} failed to get file list for FMAPs - comms failure or shutting down? Host.CloudFS.GetFileList(PaConstants.Cloud.SYS_FILE_PREFIX)", MethodInfo.GetCurrentMethod().Name);
                }
            }
            catch (Exception ex)
            {
                // A name-resolution failure is logged as likely lost network access, separately
                // from other exceptions.
                if (ex.Message.ContainsInsensitive("remote name could not be resolved"))
                {
                    EH.LogOnce(log, 30, false, 60000, "Network access likely not available right now, LogOnce 30 mins -> {0}", ex.Message);
                }
                else
                {
                    EH.StdLogException(log, ex, Host.AppID);
                }
            }
            return successful;
        }
        /// <summary>
        /// Set once EnsureMasterProfileCheckForRemoved succeeds; until then each full pass repeats
        /// the check.
        /// </summary>
        bool m_EnsureMasterProfileCheckForRemoved = false;
        // Possible for SYS to get out of bounds briefly during deletion of device or MPF,
        // this doesnt matter because each up-syc operation checks for deleted device or MPF and deletes the SYS folder if needed
        // and will upload its device and MPF at that point as needed.
        bool EnsureMasterProfileCheckForRemoved()
        {
            // Makes sure this user is on the circle's member roster, and that this device's entry
            // in its own profile has a name and platform while joined. Every run also asks the
            // host whether this device or profile was removed. Succeeds at most once per instance;
            // any failing step leaves it to run again next pass.
            bool bOK = true;
            try
            {
                if(m_EnsureMasterProfileCheckForRemoved == false)
                {
                    log.InfoFormat("{0} for circle {1}",MethodInfo.GetCurrentMethod().Name, Host.AppID);
                    // Check for our user being listed in the circle member list.
                    // This exists because we no longer have a self-MPF comesfromus-deleted check
                    if (Host.SoMgr.CircleSettingsContainer.MemberRoster.Where(qry => qry.MJS_MasterProfileID.EqualsInsensitive(Host.GetMasterID())).FirstOrDefault() == null)
                    {
                        // Adds the current master id as Member_Joined through
                        // SCU_CircleMembersManage; its result gates the steps below.
                        log.InfoFormat("{0} adding my MPF to the member list since it is missing", MethodInfo.GetCurrentMethod().Name);
                        GenericMemberManage manager = new GenericMemberManage();
                        manager.MemberIds = new List<string>();
                        manager.MemberIds.Add(Host.GetMasterID());
                        manager.NewStatus = MemberJoinStatus.Member_Joined;

                        bOK = Host.SoMgr.SCU_CircleMembersManage(manager);
                    }

                    if (bOK)
                    {
                        var mpf = this.Host.PeerCache.GetMasterProfileCurrentUser();
                        if (mpf == null)
                        {
                            log.InfoFormat("{0} could not GetMasterProfileCurrentUser, will try later", MethodInfo.GetCurrentMethod().Name);
                            bOK = false;
                        }
                        else
                        {
                            // bullet proofing for users who have this set to null or empty before FMAP sync runs. Note, we dont want to mess with
                            // things that are non-null just in case things have been overridden   
                            var devMy = mpf.MasterProfileDeviceProfiles.Where(qry => qry.DeviceProfileID.EqualsInsensitive(FendaDorConfig.DeviceProfileID)).FirstOrDefault();
                            if (devMy != null)
                            {
                                if (devMy.DeviceJoinStatus == MemberJoinStatus.Member_Joined)
                                {
                                    // Only empty names or an unspecified platform are replaced;
                                    // existing values are left as they are.
                                    if (devMy.DeviceName.IsNullEmpty() || devMy.Platform == DevicePlatform.PLATFORM_UNSPECIFIED)
                                    {
                                        bOK = Host.SoMgr.SCU_UpdateDevice(mpf, FendaDorConfig.DeviceProfileID, FendaDorConfig.GetDefaultDeviceName(), DeviceProfileInfo.GetDevicePlatform());
                                    }
                                }
                                else
                                {
                                    log.InfoFormat("{0} DeviceJoinStatus was {1} so not updating device", MethodInfo.GetCurrentMethod().Name, devMy.DeviceJoinStatus);
                                }
                            }
                            else
                            {
                                log.WarnFormat("{0} was unable to find device entry {1} in my MPF", MethodInfo.GetCurrentMethod().Name, FendaDorConfig.DeviceProfileID);
                                bOK = false;
                            }
                        }
                    }

                    // just in case someone deleted the device only, we want to make sure they exit no matter what
                    Host.SoMgr.CheckIfLocalDeviceOrMPFIsRemoved(true, true);
                    // The removal check above runs whether or not bOK is true, but only a fully
                    // successful run stops future checks.
                    if(bOK)
                    {
                        m_EnsureMasterProfileCheckForRemoved = true;
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
            return bOK;
        }

        /// <summary>
        /// Uploads this host's MPF file when it is missing from a non-empty cloud SYS listing; once
        /// the file is found or uploaded, the check stops for the life of the instance. An empty
        /// listing is skipped so a failed or empty list does not trigger an upload.
        /// </summary>
        private void CheckMissingMasterProfile(List<FileDetails> allPeerSysFiles)
        {
            // this was really expensive to run each sync, so it stops running once the MPF is confirmed in the cloud
            try
            {
                if (!m_CheckMissingMasterProfileDone && allPeerSysFiles.Count > 0)
                {
                    // missing master profile fixup.
                    var masterProfilePath = this.Host.MasterProfile().GetJsonFilePath();
                    var cloudFileName = Path.GetFileName(masterProfilePath);
                    // Matched by bare file name in lower case against the listing.
                    if (allPeerSysFiles.Where(qry => qry.FileName.ToLower() == cloudFileName.ToLower()).FirstOrDefault() == null)
                    {
                        log.InfoFormat("{0} found there is no MPF, uploading {1} to cloud at {2}",
                            MethodInfo.GetCurrentMethod().Name,
                            masterProfilePath, cloudFileName);
                        var t = Host.CloudFS.UploadFile(masterProfilePath, cloudFileName);
                        if (t.Result)
                        {
                            m_CheckMissingMasterProfileDone = true;
                            log.InfoFormat("{0} succeeded uploading MPF, this check will no longer run: {1}",
                                MethodInfo.GetCurrentMethod().Name,
                                masterProfilePath);
                        }
                        else
                        {
                            log.WarnFormat("{0} failed uploading {1}, will try again later",
                                MethodInfo.GetCurrentMethod().Name, masterProfilePath);
                        }
                    }
                    else
                    {
                        m_CheckMissingMasterProfileDone = true;
                        log.InfoFormat("{0} verified our MPF exists in cloud, this check will no longer run: {1}",
                            MethodInfo.GetCurrentMethod().Name,
                            masterProfilePath);
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => Host)); }
        }

        /// <summary>
        /// Once true, CheckMissingMasterProfile returns at once for the rest of this instance's
        /// life.
        /// </summary>
        bool m_CheckMissingMasterProfileDone = false;

        /// <summary>
        /// Name test only: SETG or MPF anywhere in the name, checked through
        /// ContainsInsensitiveTrim.
        /// </summary>
        private bool HasSharedFileComponent(string fileName)
        {
            return fileName.ContainsInsensitiveTrim("SETG")
                || fileName.ContainsInsensitiveTrim("MPF");
        }

        /// <summary>
        /// Waits for the download task, copies its temporary file onto targetFile under a lock
        /// named after targetFile, and optionally stamps the last-write time. Returns true only
        /// when the copy succeeded. The temporary file is deleted in every case, including early
        /// returns.
        /// </summary>
        bool CopyDownloadedFileToDestination(Task<dtoResult> dlFileTask, string targetFile,
            DateTime? lastModToSetTo, bool isSysFile)
        {
            bool copyOk = false; 
            string downloadedTempFile = string.Empty;
            try
            {
                // Reading Result blocks until the download ends; a task that faulted throws here
                // and is handled in the catch below.
                downloadedTempFile = dlFileTask.Result.StringData1;
                if (downloadedTempFile.IsNullEmpty())
                {
                    log.WarnFormat("{0} task result was null or empty. File was not downloaded.  targetFile:{1}",
                        MethodInfo.GetCurrentMethod().Name, targetFile);
                    return copyOk;
                }
                // Locked by target path with a medium wait, so other code that locks the same path
                // name cannot be writing the file at the same time; failing to get the lock fails
                // this download, and the next pass retries it.
                using (var myMutex = new PaMutex(targetFile, PaConstants.Threading.MUTEX_MEDIUM_WAIT, false))
                {
                    if (myMutex.OwnsMutex)
                    {
                        // The third argument true is passed on every copy into a destination that
                        // may already exist.
                        if (!Paths.SafeCopy(downloadedTempFile, targetFile, true))
                        {
                            log.ErrorFormat("{0} failed to copy downloaded file to target.  src:{1}   tgt:{2}",
                                MethodInfo.GetCurrentMethod().Name, downloadedTempFile, targetFile);
                            return copyOk;
                        }
                        copyOk = true;
                        // after the file is downloaded the last written utc will be updated, so we need to set it to the cloud supplied
                        // version so that the downloaded file registers as unchanged against the cloud FMAP thus preventing doulbe-down + eventual 
                        // time-zigzag-out-of-control #1399
                        if (lastModToSetTo != null)
                        {
                            // Applied after the copy, since the copy itself sets a new last-write
                            // time.
                            File.SetLastWriteTimeUtc(targetFile, lastModToSetTo.Value);
                        }
                    }
                    else
                    {
                        log.WarnFormat(@"{0} could not get a lock on =>{1}<= within {2} ms. The download operation has failed. #1072 However next sync should correct itself."
                            , MethodInfo.GetCurrentMethod().Name, myMutex.MutexNameLegal, myMutex.TimeToWait.TotalMilliseconds);
                    }
                }
            }
            catch (Exception ex)
            {
                // A file removed from the cloud between listing and download is only warned about.
                if (ex.IsCloudNotFoundException())
                    log.WarnFormat("A SYS file entry was not found at the cloud. File will not be downloaded. {0}   lastModSetTo:{1}",
                        targetFile, lastModToSetTo);
                else
                    EH.StdLogException(log, ex, PrintNameVal(() => downloadedTempFile), PrintNameVal(() => lastModToSetTo),
                        PrintNameVal(() => targetFile));
            }
            finally
            {
                // The finally block runs on every return above, so temp downloads never pile up.
                if (downloadedTempFile.NotNullEmpty())
                {
                    Paths.SafeDelete(downloadedTempFile);
                }
            }
            return copyOk;
        }

        #endregion backgroundsync

        #region acceptapproveprocess

        /// <summary>
        /// For id "abc" this returns "SYS.abc.TEST".
        /// </summary>
        public static string GetTestFileName(string testFileId)
        {
            return string.Format("{0}.{1}.{2}", "SYS", testFileId, "TEST");
        }

        #endregion acceptapproveprocess

        /// <summary>
        /// Queues one file for priority download. On a background task it stops the manager, waits
        /// up to 30 seconds for the running pass to go idle, queues the FmapID if the file is not
        /// yet on disk and ready, then starts again. The restarted timer fires after 5 s, and
        /// DownloadOnDemandSyncsFirst serves the queue before the graph walk.
        /// </summary>
        internal void OnDemandSync(FileRecord fileRec)
        {
            Task.Factory.StartNew(() => {
                // Stop already blocks until the sync mutex is free; the polling below also waits
                // for m_Idle.
                this.Stop();
                var departedWaitingForLock = DateTime.UtcNow;
                // Polls once a second; after 30 s it logs and proceeds anyway, so a pass that
                // never went idle cannot hold up the request forever.
                while (true)
                {
                    log.InfoFormat("{0} is waiting for FileSyncRoutine to stop...", MethodInfo.GetCurrentMethod().Name);
                    ClientShared.SleepSafe(1000);
                    if (m_Idle == true)
                        break;
                    var delta = DateTime.UtcNow - departedWaitingForLock;
                    if (delta.TotalSeconds > 30)
                    {
                        EH.StdLog("#1869 hit wait limit, why was m_idle never true?", log);
                        break;
                    }
                }
                lock (m_onDemandSyncFiles)
                {
                    // Files already on disk and ready are not queued, and an id already queued is
                    // not added twice.
                    if (fileRec.OnDiskAndReady(Host) == false)
                    {
                        if (m_onDemandSyncFiles.Contains(fileRec.FmapID) == false)
                        {
                            m_onDemandSyncFiles.Add(fileRec.FmapID);
                        }
                    }
                }
                // Start resets m_Stopped and re-arms the timer, even if the file was not queued.
                this.Start();
            });
        }

        #region onsystem1100
        /// <summary>
        /// Only real-time messages of type 15 trigger anything: a non-forced SyncNow, which is
        /// ignored within the first five seconds of this instance.
        /// </summary>
        internal void HandleIncomingMessage(MessageWithUserID msg)
        {
            try
            {
                if (msg.IsRealTimeMessage)
                {
                    if (msg.MsgType == 15)
                    {
                        this.SyncNow();
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, PrintNameVal(() => msg.MsgType));
            }
        }
        #endregion onsystem1100

        /// <summary>
        /// Resolves a SYS file path using the bare DeviceProfileID as the file name.
        /// </summary>
        internal string LocalUserFMAPPath()
        {
            return PaConverters.GetLocalSysFilePathStatic(FendaDorConfig.DeviceProfileID, Host);
        }

        #region peersyncces
        /// <summary>
        /// May get slower and slower as this has had a lot of rework, but it is what is necessary for the
        /// current generation of sync mechanism
        /// </summary>
        /// <returns></returns>
        internal List<string> GetFileMapsFullPath()
        {
            // Collects every FMAP path from the folder for an empty topic id and from each public
            // or private channel's folder, member or not. An error in the first folder ends the
            // whole listing with what was gathered so far; errors in one channel are caught per
            // channel.
            var listFmaps = new List<string>();
            try
            {
                var rvalFiles = new List<string>(System.IO.Directory.GetFiles(PaConverters.GetSysFolderForCircleOrTopic(Host, string.Empty)));
                foreach (string file in rvalFiles)
                {
                    if (IsFmapFile(file))
                    {
                        listFmaps.Add(file);
                    }
                }

                foreach(var chan in this.Host.GetPublicPrivateChannelsMemberOrNot())
                {
                    // the GetFmapFullPathsForChannel behavior has proven to be more reliable than using the channel info or the cloud
                    GetFmapFullPathsForChannel(chan, listFmaps);
                }
            }
            catch (Exception ex) { EH.StdLogException( log, ex); }

            return listFmaps;
        }

        /// <summary>
        /// Appends each FMAP in the channel's SYS folder to the caller's list; a missing folder is
        /// logged and adds nothing.
        /// </summary>
        internal void GetFmapFullPathsForChannel(TopicMergedSettings chan, List<string> listFmaps)
        {
            try
            {
                string[] rvalFiles = Directory.GetFiles(PaConverters.GetSysFolderForCircleOrTopic(Host, chan.PublicSettings.ID));
                foreach (string file in rvalFiles)
                {
                    if (FileMapManager.IsFmapFile(file))
                    {
                        listFmaps.Add(file);
                    }
                }

            }
            catch (Exception ex) {
                var chanForLog = chan?.ID.NullSafeToString();
                var hostForLog = Host.AppID;
                EH.StdLogException(log, ex, PrintNameVal(() => hostForLog), PrintNameVal(()=>chanForLog)); }
        }

        /// <summary>
        /// Returns a deep copy of the global file record for the given FMAP id
        /// </summary>
        /// <param name="fmapID"></param>
        /// <returns></returns>
        public FileRecord GetCopyOfGlobalFileRecordFromFMAP(string fmapID)
        {
            FileRecord fileRec = null;
            using (new PaMutex(MutexForFileMapMgr))
            {
                if (GlobalFileRecordList.ContainsKey(fmapID))
                {
                    // Returns a deep clone so callers can change it freely without affecting the
                    // shared record in the table; the lookup runs under the FMAP lock.
                    fileRec = (FileRecord)ObjectExtensions.DeepClone(GlobalFileRecordList[fmapID]);
                }
                else
                {
                    log.WarnFormat("No filemap entry found for {0}", fmapID);
                }
            }
            return fileRec;
        }

        /// <summary>
        /// Loads this device's FMAP for the topic, or creates, saves and loads a new empty one at
        /// CURRENT_FORMAT_VERSION when none can be loaded. The caller must already hold
        /// MutexForFileMapMgr, which the no-wait check only logs about. Returns null only after an
        /// exception.
        /// </summary>
        private FileMap GetMyFileMapForTopicIDSafe(string topicId)
        {
            FileMap fmap = null;
            try
            {
                using (var mutex = new PaMutex(MutexForFileMapMgr, PaConstants.Threading.MUTEX_NO_WAIT, false))//Guard against nested mutex
                {
                    if (false == mutex.ThreadAlreadyOwnedMutex())
                    {
                        EH.StdLog("DEV MISTAKE - caller did not lock FMAP before calling this method. Check callstack", log, 
                            70000, null, true, null,
                            PrintNameVal(() => MutexForFileMapMgr), MethodInfo.GetCurrentMethod().Name);
                    }
                    var fmapFullPath = PaConverters.GetMyFmapPathForTopicID(topicId, Host);
                    if (!BaseDataFile.LoadFromDisk(fmapFullPath, ref fmap))
                    {
                        fmap = new FileMap();
                        fmap.FormatRevision = CURRENT_FORMAT_VERSION;
                        fmap.PathOnDisk = fmapFullPath;
                        // Saving also reloads the table, so the new FMAP is registered before the
                        // caller adds entries.
                        SaveToDiskUpdateGlobal(fmap, MutexForFileMapMgr);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, PrintNameVal(() => topicId));
            }
            return fmap;
        }
        /// <summary>
        /// Null is an acceptable return value
        /// </summary>
        /// <param name="channelID"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public FileRecord GetFileRecForChannelAndFile(string channelID, string filename)
        {
            // First record whose topic and file name match in lower case, or null. Enumeration
            // order of the table is not defined, so when several revisions share the name any one
            // of them may be returned.
            return GlobalFileRecordList.Values
                .Where(qry => qry.TopicID.ToLower() == channelID.ToLower()
                    && qry.FileName.ToLower() == filename.ToLower()).FirstOrDefault();
        }

        /// <summary>
        /// All records in fileRec's revision chain, lowest RevisionNumber first; fileRec itself is
        /// included only if its own BaseRevisionID equals the base id.
        /// </summary>
        public List<FileRecord> GetRevisionsForFileRecordOrderByRevNumberAscending(FileRecord fileRec)
        {
            return GlobalFileRecordList.Values.Where(qry2 => qry2.BaseRevisionID == fileRec.GetBaseRevisionID())
                .OrderBy(qry2 => qry2.RevisionNumber)
                .ToList();

        }
        /// <summary>
        /// Last() throws when no record carries the base id, so callers need at least one record in
        /// the chain.
        /// </summary>
        public int GetHighestRevision(FileRecord fileRec)
        {
            var file = GetRevisionsForFileRecordOrderByRevNumberAscending(fileRec).Last();
            return file.RevisionNumber;
        }
        /// <summary>
        /// Removes the highest revision of fileRec's chain from its owning FMAP and reloads the
        /// table, only when this device owns that revision. A failed FMAP load is logged and
        /// nothing changes.
        /// </summary>
        public void DeleteLatestRevision(FileRecord fileRec)
        {
            log.InfoFormat("{0} called for {1}", MethodInfo.GetCurrentMethod().Name, fileRec);
            // Ownership is checked on the newest revision in the chain, not on fileRec itself.
            if (!GetRevisionsForFileRecordOrderByRevNumberAscending(fileRec).Last().OwnerID
                .EqualsInsensitive(FendaDorConfig.DeviceProfileID))
            {
                log.ErrorFormat("Cannot delete revision not owned by current user! {0}  FMAPID:{1}", fileRec.FileName, fileRec.FmapID);
                return;
            }
            FileMap fileMap = null;
            // OwningFileMapFileName is a bare file name (UpdateGlobalFmapSingleFile sets it), so
            // the map is loaded from that name in the circle's folder.
            if (BaseDataFile.LoadFromDisk(PaConverters.GetLocalSysFilePathStatic(fileRec.OwningFileMapFileName, Host), ref fileMap))
            {
                fileMap.DeleteEntry(fileRec);
                SaveToDiskUpdateGlobal(fileMap, MutexForFileMapMgr);
            }
            else
            { log.ErrorFormat("{0} could not delete revision because FMAP did not load: {1}",
                    MethodInfo.GetCurrentMethod().Name, fileRec.OwningFileMapFileName);
            }
            

        }

        internal bool IsLatestRevision(FileRecord fileRec)
        {
            bool isLatest = false;
            // A record without a BaseRevisionID is treated as a single-file chain and is always
            // latest.
            if (fileRec.BaseRevisionID.IsNullEmpty())
            {
                isLatest = true;// no revision set, single file still in play
            }
            else
            {
                var initialFileRevisionCollection = GlobalFileRecordList.Values.Where(qry => qry.BaseRevisionID == fileRec.BaseRevisionID)
                .OrderBy(qry => qry.RevisionNumber).ToList();

                if (initialFileRevisionCollection.Count == 0)
                {
                    isLatest = true;// no check needed
                }
                else
                {
                    // Latest means the highest RevisionNumber in the chain; for revisions 0, 1, 2
                    // only the record at 2 returns true.
                    isLatest = initialFileRevisionCollection.Last().FmapID == fileRec.FmapID;
                }
            }
            return isLatest;
        }

        /// <summary>
        /// Determines whether a local source file is an update to an existing circle file and also if the local and
        /// circle file are identical
        /// </summary>
        /// <param name="channelID"></param>
        /// <param name="fileNameOnlyToAdd"></param>
        /// <param name="md5FileToAdd"></param>
        /// <param name="md5Same"></param>
        /// <returns></returns>
        public bool IsNewRevision(string channelID, string fileNameOnlyToAdd, string md5FileToAdd, out bool md5Same, out string fmapID, out string checkedOutByUser)
        {
            // Looks for the latest, non-deleted record with the same file name in the same
            // channel, both compared in lower case. If one exists the add is a new revision:
            // md5Same reports whether the content is identical and fmapID names the match.
            // checkedOutByUser holds the lock holder's user name, or their device id when no
            // profile is found.
            bool isRev = false;
            fmapID = string.Empty;
            md5Same = false;
            checkedOutByUser = string.Empty;
            try
            {
                FileRecord fileRecMatchedByFilenameChannel = null;

                var deletedFmapBaseWithoutRevision = this.Host.SoMgr.GetDeletedFmapBaseIDs(channelID);
                foreach (var item in GlobalFileRecordList.Values
                    .Where(qry => qry.FileName.ToLower() == fileNameOnlyToAdd.ToLower() && qry.TopicID.ToLower() == channelID.ToLower())
                    .ToList())
                {
                    // The deleted list holds base ids and is tested against the item's own FmapID;
                    // the first qualifying match ends the search.
                    if (!deletedFmapBaseWithoutRevision.Contains(item.FmapID)
                        && this.IsLatestRevision(item))
                    {
                        fileRecMatchedByFilenameChannel = item;
                        break;
                    }
                }
                if (fileRecMatchedByFilenameChannel != null)
                {
                    // this md5 is from the local version (the file user wants to upload)
                    // this file record is the cloud version
                    if (md5FileToAdd == fileRecMatchedByFilenameChannel.LocalFile_MD5)
                        md5Same = true;


                    // A non-revisionable match is only logged; the method still reports a new
                    // revision.
                    if (!fileRecMatchedByFilenameChannel.IsRevisionable())
                    {
                        log.WarnFormat("{0} an existing file was added but the FMAP entry is not revisionable. {1}  {2}", MethodInfo.GetCurrentMethod().Name,
                             fileRecMatchedByFilenameChannel.FmapID, fileRecMatchedByFilenameChannel.FileName);
                    }
                    fmapID = fileRecMatchedByFilenameChannel.FmapID;
                    var sfd = Host.SoMgr.GetSharedFileDetails(channelID, fileRecMatchedByFilenameChannel.GetBaseRevisionID());
                    // The lock is read from the shared-file details for the base id; an empty
                    // LockedByDeviceProfileID means not checked out.
                    if (sfd != null && !sfd.LockedByDeviceProfileID.IsNullEmpty())
                    {
                        string fname = sfd.LockedByDeviceProfileID;
                        var mpf = Host.PeerCache.GetMasterProfileForDeviceID(sfd.LockedByDeviceProfileID);
                        if (mpf != null)
                        {
                            fname = mpf.MasterProfileUserName;
                        }
                        checkedOutByUser = fname;
                    }
                    isRev = true;
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, PrintNameVal(() => fileNameOnlyToAdd), PrintNameVal(() => channelID));
            }
            return isRev;
        }

        /// <summary>
        /// Reads the Deleted flag from the shared-file details for the record's base id; no details
        /// means not deleted.
        /// </summary>
        public bool IsFileDeleted(FileRecord fileRec)
        {
            bool deleted = false;
            // prepare to NRE as required
            var baseRevId = fileRec.GetBaseRevisionID();
            var sdf = Host.SoMgr.GetSharedFileDetails(fileRec.TopicID, baseRevId);
            if (sdf != null)
            {
                deleted = sdf.Deleted.NullSafeToBool();
            }
            return deleted;
        }

        /// <summary>
        /// Editable when there are no shared-file details, or when the file is unlocked or locked
        /// by this device.
        /// </summary>
        public bool CanEdit(FileRecord fileRec)
        {
            bool edit = false;
            // prepare to NRE as required
            var baseRevId = fileRec.GetBaseRevisionID();
            var sdf = Host.SoMgr.GetSharedFileDetails(fileRec.TopicID, baseRevId);
            if (sdf != null)
            {
                var lockedBy = sdf.LockedByDeviceProfileID;
                if (lockedBy.IsNullEmpty() || lockedBy.EqualsInsensitive(FendaDorConfig.DeviceProfileID))
                {
                    edit = true;
                }

            }
            else
            {
                edit = true;
            }
            return edit;
        }

        /// <summary>
        /// Empty when the file is unlocked or has no details, the locker's user name when their
        /// profile is known, otherwise "(Unknown)"; exceptions give the empty string.
        /// </summary>
        public string GetLockedByUsername(FileRecord fileRec)
        {
            string lockedBy = string.Empty;
            try
            {
                var baseRevId = fileRec.GetBaseRevisionID();
                var sdf = Host.SoMgr.GetSharedFileDetails(fileRec.TopicID, baseRevId);
                if (sdf != null)
                {
                    var devProfileOfLocker = sdf.LockedByDeviceProfileID;
                    if (!devProfileOfLocker.IsNullEmpty())
                    {
                        lockedBy = "(Unknown)";
                        var mp = Host.PeerCache.GetMasterProfileForDeviceID(devProfileOfLocker);
                        if (mp != null)
                        {
                            lockedBy = mp.MasterProfileUserName;
                        }
                    }
                }

            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => fileRec)); }
            return lockedBy;
        }

        /// <summary>
        /// Only the device holding the checkout may release it.
        /// </summary>
        public bool CanRelease(FileRecord fileRec)
        {
            return IsFileCheckedOutThisDevice(fileRec);
        }

        /// <summary>
        /// Compares the lower-cased extension, dot included (for example ".docx"), with the
        /// supported-extension list; a null record gives false after a warning.
        /// </summary>
        public static bool DoesFileSupportInternalViewer(FileRecord fileRec)
        {
            bool supports = false;
            if (fileRec == null)
            { log.WarnFormat("{0} was passed a null fileRec", MethodInfo.GetCurrentMethod().Name); }
            else
            {
                var ext = Path.GetExtension(fileRec.FileName).ToLower();
                if (PaConstants.Client.WORD_SUPPORTED_COMMENT_EXTENSIONS.Where(qry => qry == ext).FirstOrDefault() != null)
                {
                    supports = true;
                }
            }
            return supports;
        }

        /// <summary>
        /// A file checked out on this device cannot be viewed
        /// </summary>
        /// <param name="fileRec"></param>
        /// <returns></returns>
        public bool CanView(FileRecord fileRec)
        {
            // Checkout on this device blocks viewing; checkout elsewhere does not.
            bool canView = true;
            if (IsFileCheckedOutThisDevice(fileRec))
            {
                canView = false;
            }
            return canView;
        }

        /// <summary>
        /// True only when shared-file details exist and name this device as the locker.
        /// </summary>
        public bool IsFileCheckedOutThisDevice(FileRecord fileRec)
        {
            bool checkedOut = false;
            // prepare to NRE as required
            var baseRevId = fileRec.GetBaseRevisionID();
            var sdf = Host.SoMgr.GetSharedFileDetails(fileRec.TopicID, baseRevId);
            if (sdf != null && sdf.LockedByDeviceProfileID.EqualsInsensitive(FendaDorConfig.DeviceProfileID))
            {
                checkedOut = true;
            }
            return checkedOut;
        }

        /// <summary>
        /// Asks the cloud directly rather than the local details. The return value says whether
        /// that call succeeded. When it did, bIsCheckedOutElsewhere is true only for a lock held by
        /// another device, and checkedOutBy gives that user's name or "(Unknown)".
        /// </summary>
        public bool IsFileCheckedOutElsewhereVerifiedCloudCall(FileRecord fileRec, out bool bIsCheckedOutElsewhere, out string checkedOutBy)
        {
            bool successful = false;
            bIsCheckedOutElsewhere = false;
            checkedOutBy = string.Empty;
            // prepare to NRE as required
            var baseRevId = fileRec.GetBaseRevisionID();
            SharedFileDetails sdf = null;
            if (Host.SoMgr.SCU_GetSharedFileDetailsVerifiedCloudCall(fileRec.TopicID, baseRevId, out sdf))
            {
                bIsCheckedOutElsewhere = false;
                successful = true;
                if (sdf != null)
                {
                    var devProfileOfLocker = sdf.LockedByDeviceProfileID;
                    if (!devProfileOfLocker.IsNullEmpty() &&
                        !devProfileOfLocker.EqualsInsensitive(FendaDorConfig.DeviceProfileID))
                    {
                        bIsCheckedOutElsewhere = true;
                        checkedOutBy = "(Unknown)";
                        var mp = Host.PeerCache.GetMasterProfileForDeviceID(devProfileOfLocker);
                        if (mp != null)
                        {
                            checkedOutBy = mp.MasterProfileUserName;
                        }
                    }
                }
            }
            return successful;
        }

        /// <summary>
        /// Renames by adding a new revision to this device's FMAP for the topic. The work goes
        /// ahead even if the FMAP lock was not obtained. dto.Result and ObjectData1 carry the new
        /// record, and ForceBroadcastNow is set whenever the FMAP loaded, so peers hear about it on
        /// the next pass.
        /// </summary>
        internal dtoResult RenameCircleFile(FileRecord fileRec,string newFileName)
        {
            var dto = new dtoResult();
            FileRecord fileRecResult = null;
            using (var mutex = new PaMutex(MutexForFileMapMgr))
            {
                if (!mutex.OwnsMutex)
                {
                    log.WarnFormat("Unable to lock FMAP for {0}. Continuing anyway. This is unexpected {1} {2}",
                    MethodInfo.GetCurrentMethod().Name, this.MutexForFileMapMgr, newFileName
                    );
                }
                var fmap = GetMyFileMapForTopicIDSafe(fileRec.TopicID);
                if (fmap != null)
                {
                    // NewRevisionForRename receives this manager and the mutex name, which is how
                    // the saved FMAP gets back into the table.
                    fileRecResult = fmap.NewRevisionForRename(this, fileRec, newFileName, MutexForFileMapMgr);
                    dto.ObjectData1 = fileRecResult;
                    dto.Result = fileRecResult != null;
                    this.ForceBroadcastNow = true;
                }
                else
                {
                    log.ErrorFormat("Failed loading FMAP: {0}", fileRec.TopicID);
                    Logging.LogSetErrorMessage(log, dto, "Failure loading circle file information: '{0}'", Path.GetFileName(fileRec.FileName));
                }
            }
            return dto;
        }

        /// <summary>
        /// Copies the file into the channel folder under the user's chosen name, AES-encrypted
        /// unless encrypted is false, then records it in the FMAP with the same encrypted flag.
        /// Returns the new FmapID, or an empty string if the copy failed.
        /// </summary>
        internal string StoredPrivateFile(string editedFileNameByUser, string fileFullPath,  string channelID, bool showInDocuments, bool userCircleAttachment, bool revisionable, 
            bool localStoreAsCloudName, bool encrypted = true)
        {
            // Note - file checkout expects this to be encrypted, and will not work properly if 
            // we do not retain this setting
            var topicSavePath = Path.Combine(Host.GetChannelOrCircleFolder(channelID), editedFileNameByUser);
            bool copyFileOk = false;
            // Encryption errors are logged and treated as a failed copy, so no FMAP entry is made.
            if (encrypted)
            {
                try
                {
                    copyFileOk = FendaDorEncryption.EncryptAESFileToFileEasyOnMemory(Host, channelID, fileFullPath, topicSavePath);
                }
                catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => channelID), PrintNameVal(() => fileFullPath)); }
            }
            else
            {
                copyFileOk = Paths.SafeCopy(fileFullPath, topicSavePath, true);
            }
            if (copyFileOk)
                return RecordPrivateFile(channelID, topicSavePath, showInDocuments, userCircleAttachment, revisionable, localStoreAsCloudName, encrypted);
            return string.Empty;
        }

        /// <summary>
        /// Adds or updates the FMAP entry for a file already in the channel folder, reloads the
        /// table and asks for a sync soon; returns the FmapID, or empty on failure. Note that
        /// encrypted defaults to false here but to true in StoredPrivateFile.
        /// </summary>
        internal string RecordPrivateFile(string channelID, string fullPath, bool showInDocuments, bool userCircleAttachment, bool revisionable, bool localStoreAsCloudName,
                bool encrypted = false)
        {
            string fmapId = string.Empty;
            try
            {
                using (var mutex = new PaMutex(MutexForFileMapMgr))
                {
                    if (!mutex.OwnsMutex)
                    {
                        log.WarnFormat("Unable to lock FMAP for {0}. Continuing anyway. This is unexpected {1} {2}",
                      MethodInfo.GetCurrentMethod().Name, this.MutexForFileMapMgr, fullPath
                      );
                    }
                    var fmap = GetMyFileMapForTopicIDSafe(channelID);
                    if (fmap == null)
                    {
                        log.InfoFormat("{0} could not get FileMap for {1}", MethodInfo.GetCurrentMethod().Name, channelID);
                    }
                    else
                    {
                        // AddOrUpdate receives the mutex name and this manager; the reload that
                        // follows picks up any revision numbers it changed.
                        fmapId = fmap.AddOrUpdate(this, channelID, fullPath, MutexForFileMapMgr,
                            showInDocuments, userCircleAttachment, revisionable, localStoreAsCloudName, encrypted);

                        // if we change the rev nums around we need to update this
                        this.UpdateGlobalFmapSingleFile(fmap.PathOnDisk);
                        // When files are stored locally under their cloud name, the local file is
                        // renamed to that name if it differs.
                        if(localStoreAsCloudName)
                        {
                            // enforce, since if the cloud name fo this is wrong we are in a disjunct space of no return. 
                            if( this.GlobalFileRecordList.TryGetValue(fmapId, out FileRecord thisNewlyAddedFileRec)
                                && !Path.GetFileName(fullPath).EqualsInsensitiveTrim(thisNewlyAddedFileRec.CloudFileName))
                            {
                                // The new name keeps the original directory, e.g. "notes.txt" in a
                                // channel folder becomes that folder plus the record's GUID-style
                                // cloud name.
                                string toCloudFileNameFullPath = Path.Combine(Path.GetDirectoryName(fullPath), thisNewlyAddedFileRec.CloudFileName);
                                if(!Paths.SafeRename(fullPath, toCloudFileNameFullPath))
                                {
                                    EH.StdLog("Failed to rename the local file to the cloudfilename. Cannot proceed", log, 70000, null, true, null,
                                        PrintNameVal(()=>fullPath), PrintNameVal(()=>toCloudFileNameFullPath));
                                    // clear the entry so no disaster is caused
                                    fmap.Files.Remove(fmapId);
                                    // A failed rename removes the just-added entry, saves and
                                    // reloads, and returns an empty FmapID, so no record points at
                                    // a file that is not there.
                                    SaveToDiskUpdateGlobal(fmap, MutexForFileMapMgr);
                                    fmapId = string.Empty;
                                }
                            }
                        }
                    }
                    // Runs even when no FMAP was found; a .pvm path may delay the pass by up to 60
                    // seconds.
                    DoFileSyncSoon(fullPath);
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, PrintNameVal(() => channelID), PrintNameVal(() => fullPath)); }
            return fmapId;
        }

        /// <summary>
        /// Adds a new revision of an existing file. It copies the source into the circle (encrypted
        /// if the base is), builds a record one revision above the chain's highest, and saves and
        /// reloads the topic's FMAP. StringData1 returns the new FmapID. If the base record is
        /// unknown, nothing is done and no error message is set.
        /// </summary>
        internal dtoResult AddNewRevision(string topicID, string newRevisionFullPath, string baseFileFmapID, string checkinComment)
        {
            var result = new dtoResult();
            try
            {
                using (var mutex = new PaMutex(MutexForFileMapMgr))
                {
                    if (!mutex.OwnsMutex)
                    {
                        log.WarnFormat("Unable to lock FMAP for {0}. Continuing anyway. This is unexpected {1} {2}",
                      MethodInfo.GetCurrentMethod().Name, this.MutexForFileMapMgr, newRevisionFullPath);
                    }
                    var fmap = GetMyFileMapForTopicIDSafe(topicID);
                    if (fmap != null)
                    {
                        FileRecord baseFile = null;
                        if (this.GlobalFileRecordList.TryGetValue(baseFileFmapID, out baseFile))
                        {
                            FileRecord newFile = new FileRecord();
                            // Each revision gets fresh GUIDs for FmapID and cloud name, so it is
                            // uploaded and stored as a separate cloud object.
                            newFile.FmapID = Guid.NewGuid().ToString();
                            newFile.TopicID = topicID;
                            newFile.FileName = baseFile.FileName;
                            newFile.CloudFileName = Guid.NewGuid().ToString();
                            newFile.LocalStoreAsCloudName = baseFile.LocalStoreAsCloudName;
                            newFile.Encrypted = baseFile.Encrypted;
                            newFile.ShowInDocuments = baseFile.ShowInDocuments;
                            newFile.UserCircleAttachment = baseFile.UserCircleAttachment;
                            newFile.BaseRevisionID = baseFile.BaseRevisionID;
                            newFile.Uploaded = false;
                            newFile.RevisionComment = checkinComment;
                            // Example: a chain with revisions 0, 1 and 2 gives revision 3.
                            newFile.RevisionNumber = this.GetHighestRevision(baseFile) + 1;
                            newFile.RevisionDate = G.TimeFix.UtcNow;
                            // The local path is derived from the new record's fields, so they must
                            // all be set before this call.
                            var fileNameToSave = newFile.GetLocalFullPath(this.Host);
                            log.InfoFormat("{0} copying new revision file SRC:{0}  DEST:{1}", newRevisionFullPath, fileNameToSave);
                            var okCopy = false;
                            if (newFile.Encrypted)
                            {
                                try
                                {
                                    okCopy = FendaDorEncryption.EncryptAESFileToFileEasyOnMemory(Host, topicID, newRevisionFullPath, fileNameToSave);
                                }
                                catch (Exception ex) { EH.StdLogException(log, ex); }
                            }
                            else
                            {
                                okCopy = Paths.SafeCopy(newRevisionFullPath, fileNameToSave);
                            }
                            if (okCopy)
                            {
                                // Hash, size and last-write time are taken from the copy now in
                                // the circle folder (encrypted when Encrypted is set), not from
                                // the source file.
                                newFile.LocalFile_MD5 = HashCrc32.GetAzureMD5(fileNameToSave);
                                newFile.FileSize = Paths.GetFileLength(fileNameToSave);// #1506
                                newFile.LastModTimeUTC = File.GetLastWriteTimeUtc(fileNameToSave);// #1487
                                // Uploaded stays false, so the next pass uploads the file and then
                                // this FMAP.
                                fmap.Files.Add(newFile.FmapID, newFile);
                                result.StringData1 = newFile.FmapID;
                                this.SaveToDiskUpdateGlobal(fmap, MutexForFileMapMgr);
                                result.Result = true;
                            }
                            else
                            {
                                Logging.LogSetErrorMessage(log, result, "Unable to add new revision, could not copy file to circle.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, PrintNameVal(() => baseFileFmapID),
                   PrintNameVal(() => newRevisionFullPath), PrintNameVal(() => topicID));

                Logging.LogSetErrorMessage(log, result, "Unexpected problem creating new revision: {0}", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Every FMAP write that must be reflected in the table goes through here; the caller
        /// should hold MutexForFileMapMgr, which UpdateGlobalFmapSingleFile checks.
        /// </summary>
        internal void SaveToDiskUpdateGlobal(FileMap fileMap, string mutexName)
        {
            fileMap.SaveToDiskUpdateCache(mutexName, this);
            // this update must happen here to correspond to potential changes in the global map
            this.UpdateGlobalFmapSingleFile(fileMap.PathOnDisk);
        }

        /// <summary>
        /// Changes only the in-memory transient field of the record stored under this key; nothing
        /// is written to disk, and GetAllDisplayFiles recomputes the field from client settings.
        /// </summary>
        internal void UpdateReplicationBehavior(string fmapBaseRevisionId, FileReplicateBehavior replBehavior)
        {
            try
            {
                FileRecord rec = null;
                if(GlobalFileRecordList.TryGetValue(fmapBaseRevisionId, out rec))
                {
                    rec.ReplicationBehaviorTransient = replBehavior;
                }
                else
                {
                    EH.StdLog("failed to find file! :( ", log, 70000, null, true, 1,
                        PrintNameVal(() => replBehavior), PrintNameVal(() => fmapBaseRevisionId));
                }
            }
            catch (Exception ex) {
                EH.StdLogException(log, ex, PrintNameVal(() => replBehavior), PrintNameVal(() => fmapBaseRevisionId));
            }
        }
        #endregion peersyncces

        # region OnDemandManage
        /// <summary>
        /// Fills dto with the current download's name and, if the requested FmapID has a record,
        /// its on-disk readiness, id, name, progress text and percent done. All of it is read under
        /// the SyncInfo lock so the values come from one moment.
        /// </summary>
        public void GetOnDemandSyncStatus(dtoResult dto, string fmapId)
        {
            lock (SyncInfo)
            {
                dto.StringData1 = SyncInfo.CurrentDownloadFileName;

                FileRecord syncTargFileRec = Host.GetGlobalFileRecordFromFMAP(fmapId);
                if (syncTargFileRec != null)
                {
                    dto.ObjectData1 = syncTargFileRec.OnDiskAndReady(Host);
                    dto.StringData3 = syncTargFileRec.FmapID;
                    dto.StringData4 = syncTargFileRec.FileName;
                    dto.ObjectData2 = FileMapManagerBandwidthTracker.Instance.GetFriendlyProgressInfo(this.SyncInfo);
                    int pctDone = 0;
                    // Percent done is computed only when the current download has a size, so an
                    // idle state or a zero-byte file shows "0".
                    if (this.SyncInfo.CurrentDownloadFileSize > 0)
                    {
                        pctDone = FileMapManagerBandwidthTracker.Instance.GetPercentDoneForFile(this.SyncInfo);
                    }
                    dto.StringData2 = pctDone.ToString();

                }
            }
        }
        #endregion OnDemandManage

        /// <summary>
        /// Deep copy under the SyncInfo lock, so listeners can read it while downloads keep
        /// changing the live object.
        /// </summary>
        public FileSyncStatus GetFileSyncStats()
        {
            FileSyncStatus dto = new FileSyncStatus();
            lock (SyncInfo)
            {
                dto =  (FileSyncStatus)ObjectExtensions.DeepClone(SyncInfo);
            }
            return dto;
        }


        /// <summary>
        /// Publishes what is being downloaded, or clears all current-download fields when fileRec
        /// is null, then raises the status event after releasing the lock.
        /// </summary>
        void UpdateStatsCurrentDownload(FileRecord fileRec)
        {
            lock (SyncInfo)
            {
                if (fileRec == null)
                {
                    SyncInfo.CurrentDownloadFileName = string.Empty;
                    SyncInfo.CurrentDownloadFileSize = 0;
                    SyncInfo.CurrentDownloadFmapID = string.Empty;
                    SyncInfo.CurrentDownloadStartedUtc = DateTime.MinValue;
                }
                else
                {
                    // Only user attachments show their real name; every other file appears as
                    // "[system file]".
                    if (fileRec.UserCircleAttachment)
                    {
                        SyncInfo.CurrentDownloadFileName = fileRec.FileName;
                    }
                    else
                    {
                        SyncInfo.CurrentDownloadFileName = "[system file]";
                    }
                    SyncInfo.CurrentDownloadFmapID = fileRec.FmapID;
                    SyncInfo.CurrentDownloadFileSize = fileRec.FileSize;
                    SyncInfo.CurrentDownloadStartedUtc = DateTime.UtcNow;
                }
            }
            FireSyncStatusChanged();
        }

        /// <summary>
        /// Adds one downloaded file and its recorded size (not the actual size) to the progress
        /// counters.
        /// </summary>
        void UpdateStatsForPeerDownload(FileRecord fileRec)
        {
            lock (SyncInfo)
            {
                SyncInfo.PeerBytesDownloaded += fileRec.FileSize;
                SyncInfo.PeerFileCountDownloaded += 1;
            }
            FireSyncStatusChanged();
        }

        /// <summary>
        /// Wired to SyncInfo.SyncStateChangedEvent in Initialize, so every state-flag change
        /// reaches the host listeners.
        /// </summary>
        void SyncStateChanged_EventHandler(object sender, EventArgs e)
        {
            log.DebugFormat("{0} fired", MethodInfo.GetCurrentMethod().Name);
            FireSyncStatusChanged();
        }

        /// <summary>
        /// Sends the host a deep-copied status snapshot, then calls HandlePvmEverSynced with the
        /// same arguments; exceptions from either are logged here.
        /// </summary>
        void FireSyncStatusChanged()
        {
            try
            {
                var evtArgs = new SyncStatusEventArgs() { AppID = this.Host.AppID };
                evtArgs.SyncStatus = this.GetFileSyncStats();
                Host.SyncStatusChanged?.Invoke(this, evtArgs);
                Host.HandlePvmEverSynced(evtArgs);
            }

            catch (Exception ex) { EH.StdLogException(log, ex); }

        }

        /// <summary>
        /// Recomputes the peer totals from the table: each peer-owned, downloadable record adds its
        /// size and one file to the totals, and also to the downloaded counters if its local MD5
        /// already matches. Example: three eligible peer files of 10, 20 and 30 bytes, the first
        /// two current, give 60 bytes and 3 files total, with 30 bytes and 2 files downloaded.
        /// </summary>
        void UpdateFileSyncStats()
        {
            try
            {

                var et = new ElapsedTimer(MethodInfo.GetCurrentMethod().Name);
                lock (SyncInfo)
                {
                    // Downloaded counters are reset along with the totals, so they start from what
                    // is already on disk before this pass's downloads add to them.
                    SyncInfo.PeerBytesTotal = SyncInfo.PeerBytesDownloaded = 0;
                    SyncInfo.PeerFileCountTotal = SyncInfo.PeerFileCountDownloaded = 0;
                    foreach (var item in this.GlobalFileRecordList.Values)
                    {
                        if (false == item.OwnerID.EqualsInsensitive(FendaDorConfig.DeviceProfileID))
                        {
                            // false applies the selective-download rules, so files this device
                            // will not fetch are left out of the totals.
                            if (this.IsEntryEligibleForDownload(item,false))
                            {
                                bool syncedAlready = false;
                                // May hash local files and take the MD5-cache lock while the
                                // SyncInfo lock is held.
                                if (false == this.NeedToSyncThisCloudFile(item.FmapID, item.LocalFile_MD5, false))
                                {
                                    syncedAlready = true;
                                }
                                else
                                {
                                    log.InfoFormat("FMAPDL {0} Rev[{1}] does need download won't be counted", item.FileName, item.RevisionNumber);
                                }
                                SyncInfo.PeerBytesTotal += item.FileSize;
                                SyncInfo.PeerFileCountTotal += 1;
                                if (syncedAlready)
                                {
                                    SyncInfo.PeerBytesDownloaded += item.FileSize;
                                    SyncInfo.PeerFileCountDownloaded += 1;
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
        }
    }
}
