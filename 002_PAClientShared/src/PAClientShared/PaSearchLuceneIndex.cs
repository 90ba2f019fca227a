using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Documents;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using MessagesPCL;

namespace PAClientShared
{
    public class PaSearchLuceneIndex
    {
        private static IPALog m_log;
        private static IPALog log
        {
            get { if (m_log == null) { m_log = Logging.GetClassLogger(); } return m_log; }
        }
        
        #region Startup

        // Threading note - several search operations explicitly open a snapshot as IndexReader, the IndexReader is thread safe
        // http://stackoverflow.com/questions/5470318/is-lucene-net-thread-safety
        // So search is safe. Writing is thread safe because .Net guarantees that it is - https://msdn.microsoft.com/en-us/library/wdsys0e9(v=vs.110).aspx
        // And the indexer is our own with specific writer object that is also locked anytime during write operation.
        // Furthermore, the writer indexing thread should be the only thread manipulating the writer object
        // So, seems like it should be quite safe

        private System.Threading.Thread m_mainThread;
        private System.Threading.Timer m_timer;
        internal Analyzer analyzer;
        private IndexWriter _Writer;
        public bool IsReady = true;
        private bool m_indexEnabled = true;
        private Dictionary<string, int> m_retriedWorkItems = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        private Dictionary<string, PaSearchIndexWorkItem> m_WorkQueue = new Dictionary<string, PaSearchIndexWorkItem>(StringComparer.CurrentCultureIgnoreCase);
        private DateTime m_dtLastCommit = DateTime.MinValue;
        private bool m_indexDirty;
        private object m_indexLock = new object();
        internal SimpleFSDirectory _IndexDirectory;
        internal object lockIndexAccess = new object();
        private bool m_indexRebuild;
        private long m_totalAddedUpdated;   // No need to persist this, only for periodic log 
        private const int MAX_QUEUE_RETRIES = 5;

        internal void LuceneIndexerStartupPreCircleLoad()
        {
            try
            {
                // Startup of indexing might take a long time because all the circles in the database are analyzed for data that has not been indexed.
                // This startup thread kicks off a separate task that waits for ClientShared circles to load and then proceeds with indexing.

                _IndexDirectory = new SimpleFSDirectory(new DirectoryInfo(Path.Combine(FendaDorConfig.BaseFolder, "PaIndex")));
                
                // Order matters: the missing-index check and version check run before the writer
                // opens. ClearEntireIndex deletes the index files, and a writer opened earlier
                // would hold them.
                CheckForDeletedIndex();
                
                // On a version increase the index files are deleted and the per-circle remembered
                // info is reset, so the startup pass re-reads every PVM and FMAP from the start.
                // The new version is saved at once, so this happens once per version change.
                CheckIndexVersion();
                
                // Id fields are analyzed as one whole term, so a query by id (or a document re-added after a lookup) matches its id exactly.
                analyzer = new PerFieldAnalyzerWrapper(new StandardAnalyzer(LuceneVersion.LUCENE_48), new[] { "uuid", "appid", "channelid", "objectpath", "contextpath", "mpfid" }.ToDictionary(f => f, f => (Analyzer)new KeywordAnalyzer()));

                InitializeWriterModifier();

                // StartupIndexingWorker will check if old thread is running (if not then it quits also after making sure index is healthy)
                StartupIndexingWorker();
                // First tick after 60 s, then every 60 s. Each tick commits only if changes are
                // pending and the commit interval has passed.
                m_timer = new System.Threading.Timer(OnTimer, null, 60000, 60000); // commit index after 60 secs of an update or let it go
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        public void StartupIndexingWorker()
        {
            // Kick off a background thread that processes indexing work
            Task t = Task.Factory.StartNew
                (() =>
                {
                    try
                    {
                        bool oldThreadWaitWasOk = true;

                        // Once indexing is disabled, nothing here enables it again. m_indexEnabled
                        // is set back to true only inside the worker, which this check prevents
                        // from starting.
                        if (m_indexEnabled == false) // disabled can mean there was an exception while indexing earlier which put it in bad state
                        {
                            log.InfoFormat("{0} search worker is disabled. Restart needed.", new StackFrame().GetMethod().Name);
                        }
                        else
                        {
                            log.InfoFormat("{0} is about to wait for old thread to exit, then start a new thread", new StackFrame().GetMethod().Name);

                            bool oldThreadGone = false;
                            // Up to 12 checks, 2 seconds apart, so the old thread gets about 24
                            // seconds to exit before the new one is abandoned. A null thread means
                            // this is the first start.
                            for (int tries = 0; tries <= 11; tries++)
                            {
                                if (m_mainThread == null) 
                                { oldThreadGone = true; break; }

                                if (m_mainThread.IsAlive == false)
                                {
                                    log.InfoFormat("{0} ding-dong the old thread is dead", new StackFrame().GetMethod().Name);
                                    oldThreadGone = true;
                                    break;
                                }

                                // The dead thread was supposed to see ShuttingDown but apparently didn't exit. Wait a while and try again.
                                ClientShared.SleepSafe(2000);
                            }

                            if (oldThreadGone == false)
                            {
                                log.WarnFormat("{0} took too long waiting for old thread to finish", new StackFrame().GetMethod().Name);
                                oldThreadWaitWasOk = false;
                            }

                            // If the old thread is still alive, no new thread is started. Two
                            // workers would share the writer and the queue.
                            if (oldThreadWaitWasOk)
                            {
                                log.InfoFormat("{0} starting new indexing thread", new StackFrame().GetMethod().Name);

                                // Ding-Dong, old thread is dead (really), start a new one

                                m_mainThread = new System.Threading.Thread(LuceneIndexingWorker);
                                m_mainThread.Start();
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        EH.StdLogException(log, ex);
                    }

                    log.InfoFormat("{0} Thread exit.", new StackFrame().GetMethod().Name);
                }
            );
        }

        public void CheckForDeletedIndex()
        {
            try
            {
                // essentially if index file has been deleted, reset Circle Remembered Info even if circles are in-sync and no reindex needed
                if (IndexExists() == false)
                {
                    // Without an index, the remembered positions would make the startup pass skip
                    // everything already seen, leaving search empty. Resetting them forces a full
                    // rebuild.
                    FendaDorConfig.Settings.LuceneIndexResetAllCircleRememberedInfo();
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        private void CheckIndexVersion()
        {
            bool bForceReindexOfEverything = false;

            if (FendaDorConfig.Settings.PaSearchLuceneIndexVersionOnDisk < SysObjectTrackerLocalDb.SysObjectLuceneIndexVersionCurrent) // version mismatch!
            {
                log.InfoFormat("{0} there is a new index version ------------------> {1}   ondisk version was {2}", new StackFrame().GetMethod().Name, SysObjectTrackerLocalDb.SysObjectLuceneIndexVersionCurrent, FendaDorConfig.Settings.PaSearchLuceneIndexVersionOnDisk);

                // if you want to implement special logic e.g. to migrate rather than re-create index for minor changes make if versionOnDisk == 1 and ver curr == 2 then...

                bForceReindexOfEverything = true;
                ClearEntireIndex(); // should be cleared anyhow, but just in case
                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                {
                    FendaDorConfig.Settings.PaSearchLuceneIndexVersionOnDisk = SysObjectTrackerLocalDb.SysObjectLuceneIndexVersionCurrent;
                    FendaDorConfig.Settings.Save();
                }
            }

            // Runs only after a version change, so the second clear comes after the settings save.
            if (bForceReindexOfEverything == true) { ClearEntireIndex(); } // make double sure it is blank
        }
        private static bool CheckCustomSchemaForRebuildNeeded()
        {
            bool bForceReindexOfEverything = false;

            try 
            { 
            
            bool bMismatchFound = false;
            Dictionary<string, string> dictCircleIdToSchemaHash = FendaDorConfig.Settings.GetCircleSchemaHash();

            foreach (var circle in FendaDorConfig.Settings.ClientCircleInfo_z4) // z4 is still at early stage of running...
            {
                SharedCircleSettingsContainer cs = SharedSettingManager.GetCircleSettingFromDisk(circle.CircleID, FendaDorConfig.FendaDorFolder(circle.CircleID));
                if (cs != null)
                {
                    string schemaNamesValues = string.Empty;
                    // Properties are sorted by UPCS_Order, so the same fields in a different order
                    // give a different string. For example, property ids p1 and p2 of types 2 and
                    // 3 give "p1-2p2-3", or "p2-3p1-2" when reordered. Names are left out, so
                    // renaming a field does not force a rebuild.
                    foreach (var x in cs.CircleUserProfileCustomSchema.UPCS_CustomSchemaProperties.OrderBy(qry => qry.Value.UPCS_Order).ToList())
                    {
                        // Must know (1) what fields we have and (2) what value types. Name is not needed, if circle admin changes name then labels will also change and we don't have to index again.
                        // Putting the order in is not strictly necessary, but it accounts for when one circle put 2/3 and another 3/2 fields, although this slightly lessens the chance of collisions...so it is now.
                        schemaNamesValues += string.Format("{0}-{1}", x.Value.UPCS_PropertyId, x.Value.UPCS_SchemaType);
                    }
                    string hashOfCustomFieldsOnDiskNewlyComputed = HashCrc32.GetMD5ForString(schemaNamesValues);
                    if (dictCircleIdToSchemaHash.ContainsKey(circle.CircleID))
                    {
                        // Hashes compare case-insensitively. A circle with no stored hash counts
                        // as changed.
                        if (dictCircleIdToSchemaHash[circle.CircleID].EqualsInsensitive(hashOfCustomFieldsOnDiskNewlyComputed) == false) { bMismatchFound = true; }
                    }
                    else // no data
                    {
                        bMismatchFound = true;
                    }

                    // The scan stops at the first changed or unknown circle. The branch below then
                    // recomputes and stores the hash for every circle, not only the changed one.
                    if (bMismatchFound) { break; }
                }
            }

            // We compute once in this routine in the hopes that this routine would be a place to put logic for a smart migrate from one index version to another. Reindex rest of the stuff, but keep your custom metadata - updateManyPropertyValues.

            if (bMismatchFound) 
            {

                bForceReindexOfEverything = true;

                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                {
                    foreach (var circle in FendaDorConfig.Settings.ClientCircleInfo_z4) // z4 is still at early stage of running...
                    {
                        SharedCircleSettingsContainer cs = SharedSettingManager.GetCircleSettingFromDisk(circle.CircleID, FendaDorConfig.FendaDorFolder(circle.CircleID));
                        if (cs != null)
                        {
                            string schemaNamesValues = string.Empty;
                            foreach (var x in cs.CircleUserProfileCustomSchema.UPCS_CustomSchemaProperties.OrderBy(qry => qry.Value.UPCS_Order).ToList())
                            {
                                schemaNamesValues += string.Format("{0}-{1}", x.Value.UPCS_PropertyId, x.Value.UPCS_SchemaType);
                            }
                            string hashOfCustomFieldsOnDiskNewlyComputed = HashCrc32.GetMD5ForString(schemaNamesValues);
                            dictCircleIdToSchemaHash[circle.CircleID] = hashOfCustomFieldsOnDiskNewlyComputed;
                        }
                    }

                    FendaDorConfig.Settings.Save();

                }
            }

            } catch (Exception ex) { EH.StdLogException(log,ex); }

            return bForceReindexOfEverything;
        }
        private bool IndexExists()
        {
            bool bIndexExists = false;

            try
            {
                if (System.IO.Directory.Exists(_IndexDirectory.Directory.FullName))
                {
                    // An existing folder with no files counts as no index.
                    if (new DirectoryInfo(_IndexDirectory.Directory.FullName).GetFiles("*.*").Count() > 0)
                    {
                        bIndexExists = true;
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
                // On error the index is assumed to exist, so an unreadable folder does not reset
                // all remembered info.
                bIndexExists = true; // play it safe
            }

            return bIndexExists;
        }

        #endregion  STARTUP

        /// <summary>
        /// Builds the initial index or does post-startup Lucene index pass - loads all messages if needed.
        /// Also starts the definitive work process which after wait for queue entries and process other docs like SharefileDetails and FMAPs.
        /// </summary>
        /// 
        private void LuceneIndexingWorker()
        {
            try
            {
                
                log.InfoFormat("{0}-{1} has initiated operations...waiting for all circles to load", GetType().Name, new StackFrame().GetMethod().Name);

                // The indexing worker may start before all circles have loaded from disk. Wait a bit while that happens because we index only loaded circles.
                ClientShared.SleepSafe(5000);
                while (true)
                {
                    // Loaded circles are counted against configured circles, so a circle that
                    // never loads keeps this loop waiting, checking every 5 seconds, until
                    // shutdown.
                    if (FendaDorConfig.Settings.ClientCircleInfo_z4.Count == ClientShared.Instance.FendaDors.Values.Count || ClientShared.ShuttingDown)
                    {
                        break;
                    }

                    ClientShared.SleepSafe(5000);
                }

                if (ClientShared.ShuttingDown) { return; }

                log.InfoFormat("{0}-{1} all circles are loaded, proceeding with startup index pass", GetType().Name, new StackFrame().GetMethod().Name);

                // The host list is copied before iterating so circles added or removed during the
                // long startup pass do not invalidate the enumeration.
                foreach (FendaDorHost h in ClientShared.Instance.FendaDors.Values.Select(qry => qry).ToList()) // toList to make a copy so we don't get collection modified exceptions
                {

                    List<IncomingMessageCache> userCatalogEntries = h.PeerCache.GetAllDeviceProfileMsgCache();

                    foreach (var chan in h.GetTopicsUserIsJoinedTo())
                    {
                        foreach (IncomingMessageCache oneUserCatalogEntry in userCatalogEntries)
                        {
                            IndexSinglePeerPvm(h, chan.ID, oneUserCatalogEntry.DeviceProfileID);
                            // This break only leaves the inner loop. The outer loops check
                            // ShuttingDown themselves to stop early.
                            if (ClientShared.ShuttingDown) { break; }
                        }

                        IndexSingleTopicFmaps(h, chan);
                        if (ClientShared.ShuttingDown) { break; }
                    }
                }

                log.InfoFormat("{0}-{1} startup index pass complete, indexed {2} items. Now begin periodic queue processing...", GetType().Name, new StackFrame().GetMethod().Name, m_totalAddedUpdated);

                // Set here as well as in the initializer, so queue processing runs after the
                // startup pass. A writer failure during the pass has already set it to false and
                // the loop below skips work.
                m_indexEnabled = true;

                // WORK PROCESSING QUEUE
                // Since the loop above can take a long time
                // while periodically checking for work items on the enqueued message queue, it cannot check for the app going shutting down
                // as frequently as desired because during startup wait for a profile to finish loading might take a long time
                // hence there are two loops - one which waits for all circles to load, then this periodic work item checker - it will nicely go quickly to a check
                // and quit after the shutting down condition is set, but first the big todo list will be handled.
                while (ClientShared.ShuttingDown == false) 
                {
                    ProcessQueueWorkItems();

                    // A rebuild request ends queue processing immediately so the index files can
                    // be cleared before the writer closes in finally.
                    if (m_indexRebuild == true) { break; }
                    ClientShared.SleepSafe(10000);     // every 10 seconds seems appropriate -- low enough to permit quick saving operations to be visible.
                }

                if (m_indexRebuild == true)
                {
                    log.InfoFormat("{0} detected corrupt index, needs to rebuild the index", new StackFrame().GetMethod().Name);
                    m_indexRebuild = false;
                    // The index is cleared but not rebuilt in this run. Indexing stays disabled,
                    // and the remembered info reset inside ClearEntireIndex makes the next start
                    // reindex everything.
                    m_indexEnabled = false;
                    ClearEntireIndex();
                    log.InfoFormat("{0} index clear done. Restart app to get search working again...", new StackFrame().GetMethod().Name);
                }
                else
                {
                    // A final forced commit keeps documents added since the last timer commit.
                    CommitWriterIfTime(true);
                }

                log.InfoFormat("{0} thread exit ...", new StackFrame().GetMethod().Name);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            finally
            {
                // Runs on every exit path, including early return on shutdown and after a rebuild,
                // so the writer is released before any new worker thread opens one.
                CloseWriter(); // finally is hit after ShuttingDown returns true and so no new workItems obtained
            }
        }

        #region ADD_MESSAGES


        /// <summary>
        /// Adds fields to the Lucene document for a MarkupText message
        /// </summary>
        private bool AddMarkuptextDocument ( FendaDorHost host, SavedMessage sm, string mpfId)
        {
            bool bAdded = false;
            try
            {

                bool bNewFile = false;
                SavedMessage smCopy = sm.GetCopy();
                string uuid = smCopy.MsgID;
                PaObjectType paObjectType = PaConverters.GetPaObjectTypeForMarkupTextRelatedMessage(smCopy);

                // For a file announcement the document key is the Context value, not MsgID.
                // Context is then cleared so it is not stored as contextpath. bNewFile makes
                // AddUpdateLuceneDocument merge into the existing document with that key instead
                // of building a new one.
                if (smCopy.MessageType == (int)MessageTypes.PersistentAnnounceFileObject) // treat it as markuptext for the purposes of indexing
                {
                    uuid = smCopy.Context; // we don't need context so use it for its intended purpose of revision info
                    smCopy.Context = null;
                    bNewFile = true;
                }

                bool bAddText = true;

                string addThisTxt = smCopy.MarkupText;
                if (paObjectType == PaObjectType.ContextDocumentComment) // adding file-name to document comments, does not seem to throw off the matching
                {
                    // check our assumption to see if we need to revise this logic
                    if ( (sm.ObjectPath.IsNullEmpty()) ||
                        (sm.Context.IsNullEmpty()) )
                    {
                        log.WarnFormat("{0} got a doc comment msg with missing objPath or Context, will not be indexed  ==> {1}", new StackFrame().GetMethod().Name, sm);
                        bAddText = false;
                        // Returning true marks the message as processed, so a malformed doc
                        // comment does not stop the PVM's tracked index from advancing.
                        bAdded = true; // return bAdded==true - we can't do anything about this msg, so we pretend it is processed
                    }
                    else
                    {
                        //lookup file-name and include in the indexed text
                        FileRecord fr = host.FileMapManager.GetCopyOfGlobalFileRecordFromFMAP(smCopy.ObjectPath);
                        if (fr != null)
                        {
                            // The file name is prefixed to the comment text, so a search for the
                            // file name also finds its comments.
                            addThisTxt = string.Format("{0} - {1}", fr.FileName, addThisTxt);
                        }
                    }
                }

                if (bAddText == true)
                {
                    bAdded = AddUpdateLuceneDocument(host.AppID,
                                            uuid,
                                            smCopy.TopicID,
                                            smCopy.ObjectPath,
                                            smCopy.Context,  // only true for doc comments 
                                            mpfId,
                                            addThisTxt,
                                            smCopy.MsgTime,
                                            smCopy.MsgTime,
                                            paObjectType,
                                            bNewFile);

                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => sm), ReflectionHelper.PrintNameVal(() => host));
            }

            return bAdded;
        }

        /// <summary>
        /// Adds or updates a Lucene document with the given fields
        /// </summary>
        private bool AddUpdateLuceneDocument(string appId,
                                            string uuid,
                                            string channelId,
                                            string objectPath,
                                            string contextPath,
                                            string mpfId,
                                            string content,
                                            DateTime? dtCreate,
                                            DateTime? dtMod,
                                            PaObjectType paObjectType,
                                            bool doCostlyUpdateInPlace
                                            )
        {
            bool bAdded = false;
            try 
            { 
                if (m_indexEnabled == false) { return bAdded; }

                Document doc = new Document();

                // An in-place update first commits, so the reader used by GetDocumentByUuid sees
                // the latest writes. It then starts from the stored document so fields not set
                // here keep their old values.
                if (doCostlyUpdateInPlace == true)
                {
                    // pull prior document first - note costly operation
                    CommitWriterIfTime(true); // We need to be up to date when reading documents for a merge
                    doc = PaSearchGlobal.Instance.LuceneSearch.GetDocumentByUuid(uuid); // UUID is typically the PVM message ID. Makes sense, unless you are updating metadata (e.g. custom field)
                    if (doc == null)
                    {
                        log.WarnFormat("{0} was told it should be updating doc with ID {1} but it could not find that doc. This happened once because of other buggy code (New File Added message was allowed to be edited). This can be safely ignore unless it is causing problems.\r\n{2} {3} {4} {5} {6} {7} {8}",
                            new StackFrame().GetMethod().Name,
                            uuid,
                            ReflectionHelper.MiniPrint(() => appId), ReflectionHelper.MiniPrint(() => uuid), ReflectionHelper.MiniPrint(() => channelId), ReflectionHelper.MiniPrint(() => objectPath), ReflectionHelper.MiniPrint(() => contextPath), ReflectionHelper.MiniPrint(() => content), ReflectionHelper.MiniPrint(() => paObjectType)
                            );
                        // Returning true lets the caller treat the message as processed, so one
                        // missing document does not block the PVM from advancing.
                        return true; // pretend its fine
                    }

                }

                AddFieldIfNotNull(doc, "uuid", uuid, Field.Store.YES, Field.Index.NOT_ANALYZED, doCostlyUpdateInPlace);
                AddFieldIfNotNull(doc, "appid", appId, Field.Store.YES, Field.Index.NOT_ANALYZED, doCostlyUpdateInPlace);
                AddFieldIfNotNull(doc, "channelid", channelId, Field.Store.YES, Field.Index.NOT_ANALYZED, doCostlyUpdateInPlace); 
                AddFieldIfNotNull(doc, "objectpath", objectPath, Field.Store.YES, Field.Index.NOT_ANALYZED, doCostlyUpdateInPlace);
                AddFieldIfNotNull(doc, "contextpath", contextPath, Field.Store.YES, Field.Index.NOT_ANALYZED, doCostlyUpdateInPlace);
                AddFieldIfNotNull(doc, "mpfid", mpfId, Field.Store.YES, Field.Index.NOT_ANALYZED, doCostlyUpdateInPlace);
                AddFieldIfNotNull(doc, "contents", content, Field.Store.YES, Field.Index.ANALYZED, doCostlyUpdateInPlace); 
                // The empty string only gets past the null check. The field is written as a
                // Int32Field holding the integer value of paObjectType.
                AddFieldIfNotNull(doc, "padoctype", string.Empty, Field.Store.YES, Field.Index.ANALYZED, doCostlyUpdateInPlace, true, (int)paObjectType); 
                AddFieldIfNotNull(doc, "createdateutc", GetDateStringIfNotNull(dtCreate), Field.Store.YES, Field.Index.NOT_ANALYZED, doCostlyUpdateInPlace);
                AddFieldIfNotNull(doc, "lastmoddateautc", GetDateStringIfNotNull(dtMod), Field.Store.YES, Field.Index.NOT_ANALYZED, doCostlyUpdateInPlace); 

                // UpdateDocument deletes every document whose uuid term matches and then adds this
                // one, so re-indexing the same uuid never leaves duplicates.
                Term term = new Term("uuid", uuid);
                lock (lockIndexAccess)
                {
                    // IsReady is read under the same lock that CloseWriter holds when it clears
                    // it, so no document reaches a writer that is being disposed.
                    if (IsReady)
                    {
                        _Writer.UpdateDocument(term, doc);
                        bAdded = true;
                        RecordUpdate();

                        // periodic status out
                        if (m_totalAddedUpdated++ % 100 == 0)
                        {
                            log.InfoFormat("{0} has added or updated {1} Lucene docs. Currently working on circle {2}.", new StackFrame().GetMethod().Name, m_totalAddedUpdated, appId);
                        }
                    }
                    else
                    {
                        log.WarnFormat("{0} Lucene is not ready, document will not be written to index, returning false {1}", new StackFrame().GetMethod().Name, uuid);
                    }
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => uuid), ReflectionHelper.PrintNameVal(() => paObjectType), ReflectionHelper.PrintNameVal(() => appId));
            }

            return bAdded;
        }


        #endregion ADD_MESSAGES

        #region OBJECT_INDEX_WORK

        /// <summary>
        /// Provides multi-step process:
        /// (1) Loads a topics PVM markup & file messages and adds to Lucene index if needed
        /// (2) EnqueueWorkItem something else to be indexed. 
        /// Note that while the message database is immutable, the fact that messages can be deleted means that the counting of messages cannot be used
        /// to determine if an update to the index is needed. Thus the size and datetime of the file itself is used to determine if we need to reindex.
        /// </summary>
        private bool IndexSinglePeerPvm (FendaDorHost host, string channelId, string deviceProfileId)
        {
            bool bIndexedOk = false;
            try
            {

                if (m_indexEnabled == false) { return bIndexedOk; }

                int lastMessageIndex = 0;

                string deviceUserName = PaConverters.GetUserNameForDeviceProfileID(host, deviceProfileId);

                // fast lookups for message types we recognize
                List<int> messageTypesToIndex = new List<int>(Array.ConvertAll(MessageWithUserID.MarkupTextMessageTypes.ToArray(),
                                                value => (int)value));

                string pvmFilePath = PaConverters.GetMessageFilePathForUserTopic(host, deviceProfileId, channelId);
                bool bFailAndRetryLater = false;

                // Mutex prevents the race on write occurring inside database.DeleteMessage which might be busy reading database for deleted mgs while we try to update to the in-use database                           
                // and with this mutex we don't have to clone the database - the other thread hits the mutex and then writes just as we had cloned a copy.                                                      
                using (PaMutex mutex = new PaMutex(new StackFrame().GetMethod().Name, PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                {
                    
                    if (mutex.OwnsMutex)
                    {

                        FileInfo fiPVM = new FileInfo(pvmFilePath);
                        // The write time is read before the messages are loaded. If the file
                        // changes during the load, the older time is recorded, so the next pass
                        // sees a newer time and re-reads it.
                        DateTime createdUTC = fiPVM.LastWriteTimeUtc;
                        bool needsProcessed = true;
                        SysObjectTrackerInfo soti = host.PvmTracker.GetSysObjectTrackerInfo(pvmFilePath, PvmTrackerType.PvmProcessedForLucene);
                        int lastMessageIndexProcessedFromCache = -1;
                        if (soti != null)
                        {
                            // Only the file's last write time decides whether the PVM is re-read.
                            // An unchanged time skips the file even if earlier messages were never
                            // processed.
                            if (soti.LastModTimeUTC == fiPVM.LastWriteTimeUtc) { needsProcessed = false; } // PVM has same modification time, we are done
                            lastMessageIndexProcessedFromCache = soti.HighestIndexProcessed;
                        }

                        if (needsProcessed)
                        {
                            // Got code reuse? See also:
                            // MessageCache::AddOneMessageInMemory

                            List<SavedMessage> pvmMessages = null;

                            using (RobustFileReaderWriter rfrw = new RobustFileReaderWriter())
                            {
                                pvmMessages = rfrw.LoadMessagesFromFile(host, channelId, deviceProfileId);
                            }

                            int iMessageIndex = 0;
                            foreach (SavedMessage sm in pvmMessages)
                            {
                                // Only messages after the highest index processed earlier are indexed.
                                // A message deleted from a PVM shifts the indexes, so some messages may be skipped in that case.
                                if (iMessageIndex > lastMessageIndexProcessedFromCache)
                                {
                                    if (ProcessMessageForLucene(host, deviceProfileId, sm, messageTypesToIndex, deviceUserName) == false)
                                    {
                                        bFailAndRetryLater = true;
                                        break;
                                    }
                                }
                                iMessageIndex++; // this is a 0 BASED index, lastMessageIndexProcessed will be 0 if there's only 1 message
                            }

                            // With 0 messages this records -1, so every message from index 0 is
                            // indexed once the file gains messages. With 3 messages it records 2.
                            lastMessageIndex = pvmMessages.Count - 1;

                            // On failure nothing is recorded. The next attempt starts again from
                            // the earlier HighestIndexProcessed and re-sends messages already
                            // written, which is harmless because UpdateDocument replaces by uuid.
                            if (bFailAndRetryLater == false)
                            {
                                host.PvmTracker.RecordPvmReadIndex(pvmFilePath, lastMessageIndex, createdUTC, PvmTrackerType.PvmProcessedForLucene);
                            }
                        }

                        // True also when the PVM was skipped because its write time had not
                        // changed.
                        bIndexedOk = bFailAndRetryLater == false; // if we skipped re-indexing a PVM because the PVM has newer info we will correctly also return true
                    }
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log,ex,ReflectionHelper.PrintNameVal(() => deviceProfileId), ReflectionHelper.PrintNameVal(()=>channelId));
            }
            return bIndexedOk;
        }


        /// <summary>
        /// Add new topic messages and file info 
        /// Returns true if successfully processed or if should skip (upstream code will remember)
        /// Returns false if processing failed
        /// </summary>
        private bool ProcessMessageForLucene (FendaDorHost host, string deviceProfileId, SavedMessage smOrig, List<int> validMsgTypes, string userName)
        {
            bool bDone = true;

            if (m_indexEnabled == false) { bDone = false; return bDone; }

            SavedMessage sm = smOrig.GetCopy();

            if (validMsgTypes.Contains(sm.MessageType))
            {
                if ((sm.MessageType == (int)MessageTypes.PersistentAnnounceFileObject) ||  // a new file handled by markuptext
                    (sm.MessageType == (int)MessageTypes.MarkupText))                     // either (1) user entered text or (2) doc comment handled by markuptext
                {
                    // new pad or doc comments

                    MasterProfileSettings mp = host.PeerCache.GetMasterProfileForDeviceID(deviceProfileId);

                    bDone = AddMarkuptextDocument( host, sm, mp?.MasterProfileID);
                }
                else if (sm.MessageType == (int)MessageTypes.MessageDeleted)
                {
                    // PAD comment. We don't want these visible via search but at the same time, we don't remove them from database 
                    DeleteDocument(sm.Context, logErrorIfNoCanFind:true); // context stores the ID of the message that was deleted
                }
                else
                {
                    // Only reached for a type that is in the list but not handled above. bDone
                    // stays true, so such messages are skipped rather than retried.
                    EH.StdLog("Unexpected message type for Lucene", log, 70000, null, true, 5, ReflectionHelper.PrintNameVal(() => sm));
                }
            }

            return bDone;
        }


        /// <summary>
        /// Adds or updates the FMAP files from source topic 
        /// </summary>
        private void IndexSingleTopicFmaps(FendaDorHost host, TopicMergedSettings chan)
        {
            if (m_indexEnabled == false) { return; }

            List<string> fmapPaths = new List<string>();
            host.FileMapManager.GetFmapFullPathsForChannel(chan, fmapPaths); 


            bool bNeedSave = false;  // remember what we did if it had an impact - avoid constant disk writes

            foreach (var fmapFullPath in fmapPaths)
            {
                if (ClientShared.ShuttingDown) { break; }

                IndexSingleFmapContents(host, chan, ref bNeedSave, fmapFullPath); 
            }


            if (bNeedSave == true)
            {
                host.PvmTracker.SysObjectTrackerDb.Save();
            }

        }


        /// <summary>
        /// Load all FileRecords in an FMAP.
        /// Determine which entries will need indexing, perform indexing
        /// </summary>
        private void IndexSingleFmapContents(FendaDorHost host, TopicMergedSettings chan, ref bool bNeedSave, string fmapFullPath)
        {
            if (m_indexEnabled == false) { return; }

            bool fileMapLoadOk = false;
            try 
            { 

                FileMap retVal = null;
                using (PaMutex mutex = new PaMutex(fmapFullPath, PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                {
                    fileMapLoadOk = BaseDataFile.LoadFromDisk(fmapFullPath, ref retVal);
                }

                if (fileMapLoadOk == true)
                {

                    Dictionary<string, SharedFileDetails> dictCircleDetail = host.SoMgr.GetCopySharedFileDetails(chan.ID);

                    foreach (var fileRec in retVal.Files.Values)
                    {

                        if (ClientShared.ShuttingDown) { break; }

                        IndexSingleTopicSingleFmapEntryMaybe(host, chan, ref bNeedSave, dictCircleDetail, fileRec); 

                    }

                }
                else
                {
                    log.WarnFormat("{0} could not LoadFromDisk {1}", new StackFrame().GetMethod().Name, fmapFullPath);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => host), ReflectionHelper.PrintNameVal(() => fmapFullPath));
            }
        }

        private void IndexSingleTopicSingleFmapEntryMaybe(FendaDorHost host, TopicMergedSettings chan, ref bool bNeedSave, Dictionary<string,SharedFileDetails> sharedFileDetails, FileRecord fileRec)
        {
            try
            {
                // search only for user added files - a whole bunch of platform stuff may be in FMAPS and we don't want or need it in the search
                if (fileRec.UserCircleAttachment)
                {
                     
                    // BaseRevisionID is not supposed to be null or changed once created. This is our unique PK across database
                    string coreFilePropertiesIndexingKey = string.Format("{0}",fileRec.FmapID);
                    string sharedFileDetailsIndexingKey = string.Format("{0}-SFD", fileRec.BaseRevisionID);

                    SharedFileDetails sfd = null;
                    sharedFileDetails.TryGetValue(fileRec.BaseRevisionID, out sfd);

                    bool bNeedsProcessing = true; // must check file record AND SharedFileDetails - failure to check the latter can lead to search data being out of date of missed metadata
                    SysObjectTrackerInfo soti = host.PvmTracker.GetSysObjectTrackerInfo(coreFilePropertiesIndexingKey, PvmTrackerType.PvmProcessedForLucene);
                    if (soti == null) { soti = new SysObjectTrackerInfo(); }
                    else
                    {
                        // A tracker entry that exists but is not marked as processed means an
                        // earlier attempt did not complete, so the file is processed again.
                        bNeedsProcessing = (soti.HasBeenProcessed == false);
                    }
                    SysObjectTrackerInfo sotiSFD = null;
                    if (bNeedsProcessing == false)
                    {
                        sotiSFD = host.PvmTracker.GetSysObjectTrackerInfo(sharedFileDetailsIndexingKey, PvmTrackerType.PvmProcessedForLucene);
                        if (sotiSFD == null) { sotiSFD = new SysObjectTrackerInfo(); bNeedsProcessing = true; }
                        else
                        {
                            // Without SharedFileDetails or its modified time, an existing SFD
                            // tracker entry is taken as current.
                            if ((sfd != null) && (sfd.DetailsLastModifiedUTC != null))
                            {
                                if (sfd.DetailsLastModifiedUTC > sotiSFD.LastModTimeUTC)
                                {
                                    log.InfoFormat("{0} found a newer shared file details for {1}", new StackFrame().GetMethod().Name, fileRec.FileName);  // file got resaved in FMAP, need to recheck shared file details
                                    bNeedsProcessing = true;
                                }
                            }
                        }
                    }

                    if (bNeedsProcessing)
                    {
                        IndexSingleTopicFileAndRememberYouDidIt(host, chan, ref bNeedSave, fileRec, coreFilePropertiesIndexingKey, sharedFileDetailsIndexingKey, sfd, soti, sotiSFD);
                    }

                }
            }
            catch (Exception ex)
            {
                string fileRecId = fileRec?.FmapID;
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(()=>fileRecId));
            }
        }


        /// <summary>
        /// Index a single new file in a FMAP - and remember that we did it since we don't want to keep trying to index
        /// things that are already included.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="chan"></param>
        /// <param name="bNeedSave"></param>
        /// <param name="fileRec"></param>
        private void IndexSingleTopicFileAndRememberYouDidIt(FendaDorHost host, TopicMergedSettings chan, ref bool bNeedSave, FileRecord fileRec, string coreFilePropertiesIndexingKey, string sharedFileDetailsIndexingKey, SharedFileDetails sharedFileDetail, SysObjectTrackerInfo trackingInfo, SysObjectTrackerInfo trackingInfoSFD)
        {
            if (m_indexEnabled == false) { return; }

            try
            {
                MasterProfileSettings mp = null;

                // Each slice of a revision has a mastermasterkey of the other revisions - it doesn't matter who's, need to use same for everything
                FileRecord frSearch = host.FileMapManager.GetCopyOfGlobalFileRecordFromFMAP(fileRec.FmapID);
                if (frSearch != null)
                {
                    mp = host.PeerCache.GetMasterProfileForDeviceID(frSearch.OwnerID);
                }

                string sharedFileDetailsKeywordsAndDescription = string.Empty;
                bool markedDeleted = false; // default means yes, index this
                if (sharedFileDetail != null)
                {
                    sharedFileDetailsKeywordsAndDescription = string.Format("{0} {1}", sharedFileDetail.Description, string.Join(",", sharedFileDetail.Keywords));
                    // A deleted SharedFileDetails removes the document instead of indexing it.
                    // Tracking is still updated below, so the file is not checked again until its
                    // details change.
                    markedDeleted = (sharedFileDetail.Deleted.HasValue && (sharedFileDetail.Deleted.Value == true)); // caller says that resource is deleted
                }

                bool bSuccessfulIndex = true;
                if (markedDeleted)
                {
                    DeleteDocument(fileRec.FmapID, logErrorIfNoCanFind: false); // no message for failure - often we are deleting a revision that has no LIVE version and so there would be nothing to see here. Let the info message tell story on failure.
                }
                else
                {
                    if (sharedFileDetailsKeywordsAndDescription.Trim().IsNullEmpty() == false)
                    {
                        // For example, description "Q3 plan" with keywords a and b becomes " ==>
                        // Q3 plan a,b ". The surrounding spaces keep the text apart from the
                        // revision label for the tokenizer.
                        sharedFileDetailsKeywordsAndDescription = string.Format(" ==> {0} ", sharedFileDetailsKeywordsAndDescription); // space for easy tokenization
                    }

                    // RevisionNumber is stored 0-based and shown 1-based: a RevisionNumber of 2 is
                    // indexed as "revision 3".
                    string fileNameForIndex = string.Format("{0} (revision {1}) {2}", fileRec.FileName, fileRec.RevisionNumber + 1, sharedFileDetailsKeywordsAndDescription);  // adding word "revision" to enhance results. Circle admin may search "revision 3 of word document " - adding this to each doc makes it easy to find that term. Without the label, it is harder to look uniquely at the revision number - it just sounds like a date and is hard to distinguish between actually finding the file vs. matching on a doc date.
                    string currentRevisionFmapID = string.Empty;
                    // The latest revision's FmapID is stored as objectpath and contextpath holds
                    // BaseRevisionID, so a hit on any revision can be tied to its newest one.
                    currentRevisionFmapID = host.FileMapManager.GetLatestRevision(fileRec)?.FmapID; // null when there is no latest revision, then the field is not added

                    bSuccessfulIndex = AddUpdateLuceneDocument(host.AppID,
                                                        fileRec.FmapID, // the FMAP ID is a unique ID for not just this revision but all revisions. v1 revision also has a different ID though because it is an original file not a revision  => This is also why "Latest Revision" only exists at search time. We furthermore don't need it to be the same for all.. we can also return old results... BaseRevisionID ties it all together
                                                        chan.ID,
                                                        currentRevisionFmapID,
                                                        fileRec.BaseRevisionID,
                                                        mp?.MasterProfileID,
                                                        fileNameForIndex,
                                                        fileRec.RevisionDate, // keeping semantics - current revision date property not currently implemented and revisions are not mutated. So will always have a close value. ObjectDate and CurrentRevisionDate may be slightly different
                                                        fileRec.LastModTimeUTC,
                                                        PaObjectType.SharedFileDetails,
                                                        false);
                }

                // Trackers are written only after the index call succeeds. A failed add leaves the
                // file untracked, and it is tried again on the next scan.
                if (bSuccessfulIndex == true)
                {
                    // Core file properties update tracking 
                    trackingInfo.HasBeenProcessed = true;
                    host.PvmTracker.RecordPvmTracker(coreFilePropertiesIndexingKey, trackingInfo, PvmTrackerType.PvmProcessedForLucene);

                    if (trackingInfoSFD == null) { trackingInfoSFD = new SysObjectTrackerInfo(); }
                    // RecordPvmTracker is the right thing TO do for BOTH condition - we are recording either because we never saw the file so NEW, or because RecordPvmReadIndex is not the entrypoint for this record type
                    trackingInfoSFD.LastModTimeUTC = (sharedFileDetail?.DetailsLastModifiedUTC) ?? DateTime.MinValue; // whatever we had at time
                    host.PvmTracker.RecordPvmTracker(sharedFileDetailsIndexingKey, trackingInfoSFD, PvmTrackerType.PvmProcessedForLucene);

                    // Saving is left to the caller so one save covers a whole FMAP or topic
                    // instead of one per file.
                    bNeedSave = true;
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => host), ReflectionHelper.PrintNameVal(() => fileRec));
            }

        }

        /// <summary>
        /// Indexes circle name, circle members, topic metadata, etc.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="cms"></param>
        private void IndexSingleTopicMetadata(FendaDorHost host, TopicMergedSettings cms)
        {
            // For now not needed since we do not search by circle or team members
        }


        private void IndexCircleMetadata(FendaDorHost host)
        {
            // For now not needed since we do not search by circle or team members
        }


        private void IndexSingleMasterProfile(FendaDorHost host)
        {
            // For now not needed. Search results show the newest master profile.
        }

        #endregion OBJECT_INDEX

        #region QUEUE CONTROL

        /// <summary>
        /// Adds a work item so that changed PVMs, FMAPs, shared settings or master profiles get checked for indexing.
        /// </summary>
        public void EnqueueWorkItem(FendaDorHost host,  string pvmFullPath, string fmapFullPath, string sharedSettingFilePath = "", string masterProfileFullPath = "")
        {
            try
            {
                PaSearchIndexWorkItem newWorkItem = null;
                lock (m_WorkQueue) // NOTE: all readers or writers to this object must lock on a common object when manipulating the lists
                {
                    newWorkItem = new PaSearchIndexWorkItem() { PvmFilePath = pvmFullPath, FmapFilePath = fmapFullPath, SharedSettingFilePath = sharedSettingFilePath, MasterProfileID = masterProfileFullPath, AppId = host.AppID, EnqueueTimeUTC = DateTime.UtcNow };

                    // no need to check if the work item is already there, it doesn't matter since work item processing occurs via delta lookup in our own tracking tables
                    m_WorkQueue[newWorkItem.GetUniqueIdentifier()] = newWorkItem;
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => sharedSettingFilePath), ReflectionHelper.PrintNameVal(() => fmapFullPath), ReflectionHelper.PrintNameVal(() => pvmFullPath));
            }
        }

        /// <summary>
        /// The logic for adding to the queue is extremely aggressive. That's because the same file can be changed over and over again.
        /// If the work item was enqueued in the last minute, skip it. Otherwise process it.
        /// </summary>
        private void ProcessQueueWorkItems()
        {
            try
            {
                if (m_indexEnabled == false) 
                { return; }

                ProcessWorkList(GetWorkList());
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }


        private List<PaSearchIndexWorkItem> GetWorkList()
        {
            List<PaSearchIndexWorkItem> workList = new List<PaSearchIndexWorkItem>();
            try
            {
                lock (m_WorkQueue) // NOTE: all readers or writers to this object must lock on a common object when manipulating the lists
                {
                    // Take enough items off the queue to fill a reasonably sized batch

                    // pull out the keys first because the more direct way to do it (get the enumerator) breaks and you can't add/delete during enumeration of a list
                    List<String> keys = new List<string>();
                    foreach (var qry in m_WorkQueue)
                    {
                        keys.Add(qry.Key);
                    }

                    foreach (var key in keys)
                    {
                        // Add and remove in both the queue and the dictionary
                        workList.Add(m_WorkQueue[key]);
                        m_WorkQueue.Remove(key);

                        // only 10 items, then get out
                        if (workList.Count > 10)
                        {
                            break;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }

            return workList;

        }


        private void ProcessWorkList(List<PaSearchIndexWorkItem> workList)
        {
            foreach (PaSearchIndexWorkItem w in workList)
            {

                if (m_indexEnabled == false) { return; }

                if (ClientShared.ShuttingDown) { return; } // in the middle of a batch.. 

                // A work item must be at least 60 seconds old before it is processed. Repeated
                // edits of the same file re-enqueue under the same key and refresh EnqueueTimeUTC,
                // so a burst of saves is indexed once. Younger items go back into the queue with
                // their original time.
                if (DateTime.UtcNow.Subtract(w.EnqueueTimeUTC).TotalSeconds < 60) // allow an itch to stay for 60 seconds to account for live testing...lots of file editing
                {
                    // Something new - put the work item back at the end of the queue
                    lock (m_WorkQueue) // NOTE: all readers or writers to this object must lock on a common object when manipulating the lists
                    {
                        // Writing by key keeps the original EnqueueTimeUTC unless EnqueueWorkItem
                        // has put a newer item under the same key meanwhile. In that case this
                        // older copy replaces the newer one.
                        m_WorkQueue[w.GetUniqueIdentifier()] = w;
                    }

                    continue;
                }

                FendaDorHost host = PaConverters.GetFendadorHostByID(w.AppId);

                if (host == null) { log.WarnFormat("{0} could not get appID {1}", new StackFrame().GetMethod().Name, w.AppId); continue; }


                // PVM has changed or needs to be checked
                if (w.PvmFilePath.NotNullEmpty())
                {
                    // Topic ID and device profile ID are parsed from the PVM path. Those helpers
                    // decide which PVM is read, so the path layout they expect must match
                    // GetMessageFilePathForUserTopic.
                    bool indexedPvmOk = IndexSinglePeerPvm(host, PaConverters.GetTopicIDFromFullPathUsingTopicsSubfolderName(w.PvmFilePath), PaConverters.GetDeviceProfileIdFromPvmPath(w.PvmFilePath));
                    if (indexedPvmOk == false)
                    {
                        // Protect against endless requeueing of a work item that keeps failing
                        int n = 0;
                        m_retriedWorkItems.TryGetValue(w.GetUniqueIdentifier(), out n);
                        n = n + 1;
                        m_retriedWorkItems[w.GetUniqueIdentifier()] = n;

                        // Re-queued items keep their original EnqueueTimeUTC, which is already
                        // over 60 seconds old. They are retried on the next pass, about 10 seconds
                        // later, not after another minute.
                        if (n <= MAX_QUEUE_RETRIES)
                        {
                            log.InfoFormat("{0} was unable to process a work item, # retries {1} requeueing it {2} {3}", new StackFrame().GetMethod().Name, n, w.FmapFilePath, w.PvmFilePath);
                            // Indexing failed, we want to try this work item again so put it back in the work list - but to the end of the queue 
                            lock (m_WorkQueue) // NOTE: all readers or writers to this object must lock on a common object when manipulating the lists
                            {
                                m_WorkQueue[w.GetUniqueIdentifier()] = w;
                            }
                        }
                    }
                }

                // An FMAP has been created or updated, we need to index the new file
                if (w.FmapFilePath.NotNullEmpty())
                {
                    string topicId = PaConverters.GetTopicIDFromFullPathUsingTopicsSubfolderName(w.FmapFilePath);

                    if (topicId.NotNullEmpty())
                    {
                        TopicMergedSettings chan = host.GetMergedTopicByID(topicId);
                        if (chan != null)
                        {
                            bool bNeedSave = false;
                            IndexSingleFmapContents(host, chan, ref bNeedSave, w.FmapFilePath); // bNeedSave is set true if tracking info changed
                            if (bNeedSave == true)
                            {
                                host.PvmTracker.SysObjectTrackerDb.Save();
                            }
                        }
                    }
                }

                // Some part of circle or profile metadata has changed
                if (w.SharedSettingFilePath.NotNullEmpty())
                {
                    string topicId = PaConverters.GetTopicIDFromFullPathUsingTopicsSubfolderName(w.SharedSettingFilePath);

                    if (topicId.IsNullEmpty())
                    {
                        // It's circle metadata. We are searching by topic, not by circle!
                        IndexCircleMetadata(host);
                    }
                    else
                    {
                        TopicMergedSettings chan = host.GetMergedTopicByID(topicId);
                        if (chan != null)
                        {
                            // Re-scanning every FMAP of the topic picks up SharedFileDetails
                            // changes, including deletions. The tracker compares
                            // DetailsLastModifiedUTC against what was recorded.
                            IndexSingleTopicFmaps(host, chan); // If you deleted a file in a topic's custom metadata, update search so it won't come up
                            IndexSingleTopicMetadata(host, chan);
                        }
                    }
                }

                // Something about a master profile 
                if (w.MasterProfileID.NotNullEmpty())
                {
                    IndexSingleMasterProfile(host);
                }

            }
        }

        #endregion QUEUE_CONTROL


        #region INDEXDB_MAINTENANCE 

        public bool OpenWriter()
        {
            // create and open an index writer
            bool bCanOpenWriter = false;
            try
            {
                bool bCreateIndex = false;
                lock (lockIndexAccess)
                {
                    // A write.lock left by a process that ended without closing would stop the new
                    // IndexWriter from opening. It is deleted only when an index already exists; a
                    // new index has no lock to clear.
                    if (DirectoryReader.IndexExists(_IndexDirectory))
                    {
                        string lockFilePath = Path.Combine(_IndexDirectory.Directory.FullName, "write.lock");
                        if (File.Exists(lockFilePath))
                        {
                            log.WarnFormat("Deleting lock file from previous process");
                            Paths.SafeDelete(lockFilePath);
                        }
                    }
                    else
                    {
                        // file does not exist, so create it
                        bCreateIndex = true;
                    }

                    // create the writer with the index directory, the analyzer object, and true to create the index (if it doesn't exist)
                    // The token limit replaces the LIMITED default, so up to 1,000,000 terms per field are
                    // indexed.
                    _Writer = new IndexWriter(_IndexDirectory, new IndexWriterConfig(LuceneVersion.LUCENE_48, new LimitTokenCountAnalyzer(analyzer, 1000000)) { OpenMode = bCreateIndex ? OpenMode.CREATE : OpenMode.APPEND });
                    // set the compound file to true
                    _Writer.Config.UseCompoundFile = true;

                    log.DebugFormat("{0} created New IndexWriter, setting IsReady True", new StackFrame().GetMethod().Name);

                    IsReady = true;
                }
                bCanOpenWriter = true;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
                // if problems, stop trying and ignore any attempt to get the writer
                m_indexEnabled = false;
                if (ex is IOException)
                {
                    // FileNotFoundException is subclass of IOException, so both cases are handled here - if index for some reason got destroyed, lucene wil try to read it
                    m_indexRebuild = true;
                    m_indexEnabled = false;
                    log.WarnFormat("{0} index will be rebuilt...", new StackFrame().GetMethod().Name);
                }
            }
            return bCanOpenWriter;
        }

        public void CloseWriter()
        {
            try
            {
                lock (lockIndexAccess)
                {
                    // IsReady is cleared before Dispose and under the writer lock, so
                    // AddUpdateLuceneDocument stops writing. _Writer is not set to null, so code
                    // checking only for null still sees the disposed writer.
                    IsReady = false; // Background threads must stop work, startup threads must wait for writer to go away rather than just freeze your UI
                    if (_Writer != null)
                    {
                        log.InfoFormat("{0} is closing writer with Dispose", new StackFrame().GetMethod().Name);
                        _Writer.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        public void InitializeWriterModifier()
        {
            // ensure there is a writer available
            try
            {
                log.InfoFormat("The index folder is {0}", _IndexDirectory.Directory.FullName);

                OpenWriter();

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
                lock (lockIndexAccess) // don't know if this is really needed but just to hammer home the idea that IsReady is based on locking of _Writer
                {
                    IsReady = false;
                }
            }
        }

        #endregion INDEXDB_MAINTENANCE


        #region COMMIT 

        // Because commit has high overhead, we do not commit after every document

        private void OnTimer(object state)
        {
            if (ClientShared.ShuttingDown) { return; }

            // Optimizing is tried only on ticks where no commit happened, so both never run in the
            // same tick.
            if (CommitWriterIfTime(false) == false)
            {
                OptimizeWriterIfTime(false);
            }
        }

        public bool CommitWriterIfTime(bool bForce)
        {
            // commit indexes to disk to make them usable.  It's expected this is called after a batch of operations, not each time a file is added

            bool bCommitted = false;

            if (m_indexEnabled == false) { return bCommitted; }

            try
            {
                lock (lockIndexAccess)
                {
                    if (_Writer == null)
                    {
                        return false;
                    }

                    // Unless forced, a commit happens only after SecondsBetweenIndexCommit has
                    // passed since the last commit. m_dtLastCommit moves only when something was
                    // actually committed, so nothing is written when no documents have changed.
                    if ((bForce == true) || (DateTimeExtensions.HasBeenSeconds(m_dtLastCommit, FendaDorConfig.Settings.SecondsBetweenIndexCommit) == true))
                    {
                        if (m_indexDirty == true)
                        {
                            m_dtLastCommit = DateTime.Now;
                            log.Debug("Committing index changes");
                            _Writer.Commit();
                            log.Debug("Committing index changes done");
                            m_indexDirty = false;
                            bCommitted = true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
                // Only a FileNotFoundException marks the index for rebuild. Other commit errors
                // are logged and indexing stays enabled.
                if (ex is FileNotFoundException)
                {
                    // if index for some reason got destroyed, lucene wil try to read it
                    m_indexRebuild = true;
                    m_indexEnabled = false;
                }
            }

            return bCommitted;
        }

        private void RecordUpdate()
        {
            lock (lockIndexAccess)
            {
                m_indexDirty = true;
            }
        }

        /// <summary>
        /// Optimizing the index is not performed.
        /// </summary>
        public void OptimizeWriterIfTime(bool bForceUpdate)
        {
        }

        #endregion COMMIT

        #region DELETE

        /// <summary>
        /// Returns true unless indexing is disabled or an error occurred
        /// </summary>
        public bool DeleteDocument(string uuid, bool logErrorIfNoCanFind)
        {
            bool bSuccess = false;

            if (m_indexEnabled == false) { return bSuccess; }

            try
            {
                // Forced commit so the IndexReader opened below sees documents still pending in
                // the writer. Without it, a document added in this batch would not be found for
                // the hit count and log.
                CommitWriterIfTime(true); // due to index modifier logic, we must do this 

                // The uuid is escaped before it goes into the quoted query text, so characters
                // that are special to QueryParser are taken literally.
                PaSearchLuceneSearch.EscapeForLucene(ref uuid);

                if (_Writer != null)
                {
                    string defaultField = "contents"; // This comes in play when you don't specify which field a search query applies to
                    QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, defaultField, analyzer);
                    parser.AllowLeadingWildcard = true;

                    string queryText = string.Format("+({0}:\"{1}\")", "uuid", uuid);

                    log.DebugFormat("{0} for uuid {1}",new StackFrame().GetMethod().Name, uuid);
                    Query query = parser.Parse(queryText);

                    // Get all the docs a query matches as we want to delete all references to a target parameter
                    using (IndexReader reader = DirectoryReader.Open(_IndexDirectory))
                    {
                        IndexSearcher searcher = new IndexSearcher(reader); // the uuid is unique so this is a fast query.
                        // Only the hit count and the log use this limit. DeleteDocuments later
                        // removes every match no matter how many there are.
                        int numHitsWeCanDealWithJustFine = 500;
                        TopScoreDocCollector collector = TopScoreDocCollector.Create(numHitsWeCanDealWithJustFine, true);

                        searcher.Search(query, collector);
                        ScoreDoc[] hits = collector.GetTopDocs().ScoreDocs;

                        if (hits.Length == 0 & logErrorIfNoCanFind == true)
                        {
                            // logging level depends on the caller - we don't want to be triggering exceptions if the caller doesn't want to be notified (because the behavior is OK)
                            log.InfoFormat("{0} query {1} did not find a match. Set a breakpoint and examine the PVM messages to see why we did not find the record to delete (e.g. DeletedMessageContext should refer to an earlier message in the PVM.  Happened one time because client bug allowed multiple delete msgs for a single source message", new StackFrame().GetMethod().Name, queryText, hits.Length);
                        }

                        for (int i = 0; i < hits.Length; i++)
                        {
                            searcher.Doc(hits[i].Doc);
                        }

                        // should never be hit, there should only ever be one doc per uuid
                        if (hits.Length > 1)
                        {
                            log.InfoFormat("{0} query {1} matched {2} documents. Not quite expected", new StackFrame().GetMethod().Name, queryText, hits.Length);
                        }
                    }


                    // Deleting by the parsed query, not by a Term, means the uuid goes through the
                    // same escaping and parsing as the search above. Committing right away makes
                    // the delete visible to the next reader without waiting for the timer.
                    lock (lockIndexAccess)
                    {
                        _Writer.DeleteDocuments(query);
                        _Writer.Commit();
                    }
                    bSuccess = true;

                }
                else
                {
                    log.ErrorFormat("Writer was null, cannot delete documents.");
                }

                // This is reached on both branches, so the method returns true whether or not the
                // writer was present. It returns false only when indexing is disabled or an
                // exception was thrown.
                bSuccess = true;

            }
            catch (Exception ex)
            {
                EH.StdLogException(log,ex,ReflectionHelper.PrintNameVal(()=>uuid));
            }

            return bSuccess;
        
        }

        /// <summary>
        /// Called during circle resets since those create a new app ID
        /// </summary>
        internal bool ClearInfoForCircle(string appId)
        {
 
            using (MethodLoggerX.Log($"{GetType().Name}-{new StackFrame().GetMethod().Name}"))
            {

                bool bSuccess = false;
                try
                {
                    string defaultField = "appid";

                    if (_Writer != null)
                    {
                        lock (lockIndexAccess)
                        {
                            // Deletes every document whose appid term matches exactly, across all
                            // topics of that circle. The commit makes the removal visible right
                            // away.
                            _Writer.DeleteDocuments(new Term(defaultField, appId.ToString()));
                            _Writer.Commit();
                            bSuccess = true;
                        }
                    }
                    else
                    {
                        log.ErrorFormat("Writer was null, cannot delete documents.");
                    }

                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => appId));
                }

                return bSuccess;

            }
        }

        internal bool ClearEntireIndex()
        {
            bool bCleared = false;

            try
            {
                log.InfoFormat("{0} called for {1}", new StackFrame().GetMethod().Name, _IndexDirectory);

                lock (lockIndexAccess)
                {

                    // The writer must be closed and its lock released before its files are
                    // deleted, or Lucene still holds them open.
                    CloseWriterTossExceptions();
                    
                    if (System.IO.Directory.Exists(_IndexDirectory.Directory.FullName))
                    {
                        DirectoryInfo di = new DirectoryInfo(_IndexDirectory.Directory.FullName);
                        // Since we cannot delete the folder (because we created it first and the lucene code doesn't play nice), delete all the files
                        List<string> files = new List<string>(); // iterator would break as we delete stuff
                        foreach (var fi in di.GetFiles())
                        {
                            files.Add(fi.FullName);
                        }

                        foreach (var f in files)
                        {
                            log.InfoFormat("Deleting index file {0}",f);
                            Paths.SafeDelete(f);
                        }
                    }
                    // After clearing the index (usually because the caller want to read in all PVMS and FMAPS on disk and add those to the index, we need to mark that that has happened)

                    FendaDorConfig.Settings.LuceneIndexResetAllCircleRememberedInfo();
                }

                log.InfoFormat("{0} is done SUCCESS", new StackFrame().GetMethod().Name);
                bCleared = true;

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }

            return bCleared;
        }


        private void CloseWriterTossExceptions()
        {
            try
            {
                // Only an open writer is unlocked and disposed. Errors are logged as information,
                // since the files are deleted next anyway.
                if ((_Writer != null) && (!_Writer.IsClosed)) // e.g. on failure to index anything, we never might have opened it in the first place
                {
                    if (IndexWriter.IsLocked(_IndexDirectory))
                    {
                        IndexWriter.Unlock(_IndexDirectory);
                    }

                    _Writer.Dispose();
                }
            }
            catch (Exception ex)
            {
                // this is OK - when we destroy the index we must stop the writer too and new code will read from a clean slate                 
                // however is nice to know what happened in case we see odd errors in the future, so give some info out

                EH.StdLogInfo(ex.ToString(), log);
            }
        }



        #endregion DELETE

        #region HELPER

        /// <summary>
        /// Adds the specified field if not null
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="fieldName"></param>
        /// <param name="val"></param>
        private void AddFieldIfNotNull(Document doc, string fieldName, string val, Field.Store store, Field.Index analyzed, bool doCostlyUpdateInPlace, bool isNumeric = false, int intVal = 0)
        {
            try
            {
                // A null value adds no field, so on an in-place update the stored value from the
                // existing document stays.
                if (val != null)
                {
                    Int32Field numField = null;
                    Field field = null;
                    if (isNumeric == true)
                    {
                        numField = new Int32Field(fieldName, intVal, store);
                    }
                    else
                    {
                        field = new Field(fieldName, val, store, analyzed);
                    }

                    if (doCostlyUpdateInPlace == true)
                    {
                        // When the document was loaded from the index, the old value is removed
                        // first. Otherwise the field would hold both values.
                        doc.RemoveFields(fieldName); // if we populated the document from an existing document then we need to remove the old one before setting the new value
                        if (isNumeric == true)
                        {
                            doc.Add(numField);
                        }
                        else
                        {
                            doc.Add(field);
                        }
                    }
                    else // don't need to remove first
                    {
                        if (isNumeric == true)
                        {
                            doc.Add(numField);
                        }
                        else
                        {
                            doc.Add(field);
                        }
                    }


                }
            }
            catch (Exception ex)
            {
             	EH.StdLogException(log,ex, ReflectionHelper.PrintNameVal(()=>fieldName), ReflectionHelper.PrintNameVal(()=>val), ReflectionHelper.PrintNameVal(()=>intVal), ReflectionHelper.PrintNameVal(()=>doCostlyUpdateInPlace), ReflectionHelper.PrintNameVal(()=>isNumeric));
            }
        }


        private string GetDateStringIfNotNull(DateTime? dt)
        {
            // A null date yields null, and AddFieldIfNotNull then leaves the field out.
            string dateInfo = null;
            if (dt != null)
            {
                // Needed to change date since it was throwing casting to C# datetime errors...underlying UTC time format is not compatible, so need to convert it
                // http://incubator.apache.org/lucene.net/docs/2.9.4g/class_lucene_1_1_net_1_1_documents_1_1_date_tools.html#30ea55f5a8f36b2e5406303b78320a6d
                dateInfo = DateTools.DateToString(DateTime.SpecifyKind((DateTime)dt, DateTimeKind.Utc), DateResolution.SECOND); // stored as given, without a time-zone shift
            }
            return dateInfo;
        }

        #endregion HELPER
    }
}
