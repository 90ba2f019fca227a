/*
 * Runs one circle on this device, owning its settings manager, file map manager, peer cache,
 * notification hub and message store, and routing incoming messages and downloaded files between
 * them. The constructor builds keys, settings and the file map. For a full host it also builds the
 * cloud file system and caches, then starts the engine on a task. That task retries the rejoin and
 * quick-sync steps every 30 s before messaging, file sync and timers start. Most changes are a
 * shared-settings update plus an encrypted, saved message, run on a task the caller waits for.
 * Invite verification, topic key distribution and file check-out and check-in also live here.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MessagesPCL;
using static MessagesPCL.SyncRelated;
using System.Security.Cryptography;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace PAClientShared
{
    /// <summary>
    /// One instance per circle. Other code reaches the circle's managers through the public fields
    /// below, so several of them stay null until the constructor or the start-up task has created
    /// them.
    /// </summary>
    public class FendaDorHost : IFendaDorHost
    {
        #region Member vars
            #region Member vars-Public
                // no need to initialize these, for perf reasons
                public  string              AppID;
                public  string              CustomerID;
                /// <summary>
                /// Left at the enum's default until SetSyncPriority runs. Both timer routines do
                /// their heavier work only while it is Foreground.
                /// </summary>
                internal SyncPriority       m_syncPriority;
                /// <summary>
                /// Set true at the end of the start-up task whether the mandatory tasks succeeded,
                /// failed or threw. It marks that start-up has finished, not that it worked.
                /// </summary>
                public  bool                StartComplete = false;
                /// <summary>
                /// Set by Stop before the timers are disabled, so a timer callback that is already
                /// queued returns at once instead of touching disk or network.
                /// </summary>
                public  bool                Stopped;

                /// <summary>
                /// Created in every constructor path, unlike the managers around it. Settings,
                /// ToString and the sub-logger name read through it, so nothing may touch them
                /// before the constructor has built it.
                /// </summary>
                public  SharedSettingManager    SoMgr;
                public  FileMapManager          FileMapManager;
                /// <summary>
                /// PeerCache, PaGroupCache, NotificationHub and PvmTracker are created only when
                /// the host is not in limited new-circle mode, so they stay null for such a host.
                /// </summary>
                public  PeerCacheMgr            PeerCache;
                public  PaGroupMgr              PaGroupCache;
                public  NotificationHubHost     NotificationHub;
                internal SysObjectTrackerHost   PvmTracker;
                /// <summary>
                /// Created near the end of the start-up task, after both timers. SetLastReadTime
                /// retries until it is set, and GetMessagesWithUserIdForObjectContext needs it to
                /// exist.
                /// </summary>
                internal PaSqlHost              PaSql;

                MessagesPCL.IPAWebService   m_webService;
                IRemoteFileSystem           m_cloudFS;
                IMessagePushPop             m_msgPusher;
                IDeviceDependant            m_device;
                /// <summary>
                /// Built in the start-up task. GetUnreadCountForCircle, SetLastReadTime and
                /// GetUnreadStats check it for null because calls can arrive before that.
                /// </summary>
                UnreadHelper                m_unread;
                /// <summary>
                /// Named from the circle's display name and AppID at construction, so a later
                /// rename does not change the logger's name.
                /// </summary>
                IPALog                      circleLogger;

                /// <summary>
                /// The negative lookahead at the start fails whenever any character follows, so the
                /// pattern matches only an empty input: it matches "" and does not match "a".
                /// </summary>
                public static string REGEX_MATCH_ONLY_EMPTY_STRING = "^(?![\\s\\S])";
                /// <summary>
                /// MatchesWildcard puts this in place of every escaped '*' in a wildcard pattern.
                /// </summary>
                public static string REGEX_MATCH_ANYTHING          = ".*";
                /// <summary>
                /// Static, so turning it off stops real-time message handling in every host of the
                /// process, not only in this one.
                /// </summary>
                public static bool   PubSubEnabled                 = true;


                #region Events
                    /// <summary>
                    /// Raised by BackendProcessNewMessage for a single message, after the settings,
                    /// file map, peer cache and notification managers have handled it.
                    /// </summary>
                    public EventHandler OnNewMessage;
                /// <summary>
                /// Raised by BackendProcessNewMessages with the batch after edits and deletes have
                /// been folded in, and before the managers handle those messages.
                /// </summary>
                public EventHandler OnNewMessages;
                
                public EventHandler OnMessagesChangedEvt;
                
                /// <summary>
                /// Raised when a downloaded file with a known FMAP record arrives, and on every
                /// SetLastReadTime call with a non-empty scope.
                /// </summary>
                public EventHandler FileUpdated;
                public EventHandler FileMapUpdated;
                /// <summary>
                /// Raised by OnSettingsUpdated with the full path of the settings file that
                /// changed, before the membership and key checks run.
                /// </summary>
                public EventHandler SettingsUpdated;
                public EventHandler ProfileUpdate;
                /// <summary>
                /// FireRemovedEvent raises this with Member_Removed when the current user has been
                /// removed from the circle.
                /// </summary>
                public EventHandler CircleMemberStatusChanged;
                
               public EventHandler SyncStatusChanged;
               public EventHandler MembersOnlineStatusChanged;
                
                public EventHandler OnUnreadCountsUpdated;
                /// <summary>
                /// Raised once, with null event args, when HandlePvmEverSynced first flips the
                /// first-sync flag.
                /// </summary>
                public EventHandler OnFirstEverPvmSyncCompleted;              
                // This even exists for views in mobile clients. MSGCMD may potentially start mulitple dialog messages for a single message.
                // Furthermore the OnNewMessages don't work well with how the mobile clients fetch new messages.
                public EventHandler OnSystemInternalInfoMessage;

                #endregion
            #endregion

            #region Member vars-Private
                /// <summary>
                /// Backs FilesToSync. Created empty in the constructor, so the property never
                /// returns null.
                /// </summary>
                List<FileDetails> m_filesToSync;
                Dictionary<string, DateTime>    m_recentlyDownloaded;
                /// <summary>
                /// Drives MainTimerRoutine. SetSyncPriority reschedules it and Stop disables it.
                /// </summary>
                Timer                           m_BackgroundTimer;
                Timer                           m_DebugTimer; // logs info if enabled
                string                          m_appFolder;  // full or local path
                /// <summary>
                /// Master profile ID passed to the constructor. GetMasterID returns it, and
                /// OnSettingsUpdateCheckMembershipValidity builds this profile's file name from it.
                /// </summary>
                string                          MPFID = string.Empty;
                /// <summary>
                /// Last line DebugTimerRoutine logged, so the same statistics are written only once
                /// while they stay unchanged.
                /// </summary>
                string                          m_lastDebugTimerLogged = string.Empty;
                DateTime                        m_LastBroadcastFileSyncNow = DateTime.MinValue; // prevent who-knows-what from calling this continually
               /// <summary>
               /// Loaded from the circle config when the engine starts and flipped to true by
               /// HandlePvmEverSynced. Until it is true, both backend message handlers drop
               /// incoming messages after the removal check.
               /// </summary>
               bool                          m_HasCompletedPvmSyncEver = false; 
            #endregion
        #endregion
        
        #region Public methods
            #region Public properties
                public bool                 Online { get; private set; } 

                public MessagesPCL.IPAWebService WebService     { get { return m_webService; } }
                public IRemoteFileSystem         CloudFS        { get { return m_cloudFS; } }
                public IMessagePushPop           MessagePushPop { get { return m_msgPusher; } }
                /// <summary>
                /// Reads through SoMgr, so it throws if used before the constructor has created
                /// SoMgr.
                /// </summary>
                public AppSettings               Settings       { get { return SoMgr.CircleSettingsContainer.CircleSettings; } }
                                  
                /// <summary>
                /// The lock is held only while the reference is read; the caller receives the list
                /// object itself.
                /// </summary>
                public List<FileDetails>    FilesToSync    { get { lock (m_filesToSync) { return m_filesToSync; }}}
            #endregion
        #endregion

        #region Private member vars
            /// <summary>
            /// Also the first delay and the period of the debug timer, so mandatory-task retries
            /// and debug logging share the same 30 s rhythm.
            /// </summary>
            private const  int SLEEP_MS_BETWEEN_MANDATORY_TASK_RETRIES   = 30000;
            /// <summary>
            /// Named mutex for DownloadQuickSyncSysFiles. MandatoryPreStartupTasks takes it without
            /// waiting, so while another holder has it the pass counts as not synced and is
            /// retried.
            /// </summary>
            private const string MUTEX_QUICK_SYNC = "CircleStartDownloadQuickSyncSysFiles";

            static IPALog                   m_log                                 = null;
            private const int BACKGROUND_TIMER_INTERVAL = 120000; // must be low enough that NAT will not drop our UDP port mapping
            /// <summary>
            /// First due time of the background timer. SetSyncPriority uses it again to make the
            /// timer fire soon after a switch to Foreground.
            /// </summary>
            private const int BACKGROUND_TIMER_STARTUP_INTERVAL = 2000;
            /// <summary>
            /// Used by Stop before the pusher is shut down, by BroadcastFileSyncNow before posting,
            /// and by SetLastReadTime between retries while PaSql is still null.
            /// </summary>
            private const int SLEEP_MS_WAITING_FOR_PASQL = 1500;
            /// <summary>
            /// Compared with the result of Path.GetExtension, which keeps the leading dot, when a
            /// file is prepared for read-only viewing or commenting.
            /// </summary>
            List<string>                    WordExtensionsNotSupportedForCommenting = new List<string> { ".doc" };

            /// <summary>
            /// Created on first use and shared by every host, since the backing field is static.
            /// </summary>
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
        #endregion



        #region Properties
            /// <summary>
            /// Stored as plain text in circle.pub in the circle folder. The getter returns an empty
            /// string when the file is missing, and callers take that as no key.
            /// </summary>
            public string CirclePublicKey 
            { 
                get 
                { 
                    // Getter and setter lock on the same literal, so reads and writes of this
                    // property are serialized within the process.
                    lock ("circle.pub")
                    {
                        string    data     = string.Empty;
                        string    filePath = Path.Combine(GetChannelOrCircleFolder(string.Empty), "circle.pub");

                        if (!File.Exists(filePath))
                        {
                            return string.Empty;
                        }

                        data = File.ReadAllText(filePath);
                        return data;
                    }
                } 
                set 
                { 
                    lock ("circle.pub")
                    {
                        File.WriteAllText(Path.Combine(GetChannelOrCircleFolder(string.Empty), "circle.pub"), value);
                    } 
                } 
            }

            /// <summary>
            /// The circle's RSA private key in the XML form HandleKeyGeneration writes, kept in
            /// circle.pvk. ProcessAnyVerificationRequests reads it to decrypt auth codes, and
            /// ProcessAuthValidated encrypts it for a newly verified device.
            /// </summary>
            public string CirclePrivateKey 
            { 
                get 
                { 
                    lock ("circle.pvk")
                    {
                        string    filePath = Path.Combine(GetChannelOrCircleFolder(string.Empty), "circle.pvk");

                        if (!File.Exists(filePath))
                        {
                            log.WarnFormat ("The CirclePrivateKey file does not exist: {0}", filePath);
                            return string.Empty; 
                        }

                        string data = File.ReadAllText(filePath); 

                        return data;
                    } 
                } 
                set 
                { 
                    lock ("circle.pvk")
                    {
                        File.WriteAllText(Path.Combine(GetChannelOrCircleFolder(string.Empty), "circle.pvk"), value);
                    }
                } 
            }
        #endregion

        /// <summary>
        /// Returns the master profile ID given to the constructor. Other methods here use it for
        /// membership tests and member changes.
        /// </summary>
        public string GetMasterID()
        {
            return MPFID;
        }

        /// <summary>
        /// Decrypts a circle file into memory. dto is always overwritten with the decryption
        /// result, and bytes come back only when that result holds real file data. Exceptions are
        /// logged and give null.
        /// </summary>
        public byte[] GetDecryptedCircleFileBytes(FileRecord fileRecord, ref dtoResult dto)
        {
            byte[] fileBytes = null;

            try
            {
                dto = FendaDorEncryption.DecryptCircleFileToByteStream(this, fileRecord);
                // This is the marker EnsureFileAvailableLocally sets, with Result true, when the
                // file was not on disk and an on-demand download was started. ObjectData1 then
                // holds false rather than bytes, so null is returned and the caller must read the
                // marker from dto.
                if (dto.Result && dto.StringData1 != "FILE_NOT_ON_DISK_ONDEMAND_SYNC_INITIATED")
                {
                    fileBytes = (byte[])dto.ObjectData1;
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, EH.Kv( () => fileRecord));
            }

            return fileBytes;
        }



        /// <summary>
        /// Limited mode (bNewCircleLimitedFunctionality) only makes keys, settings and the file
        /// map, enough to provision a new circle. The full mode also initializes the cloud file
        /// system and caches and starts the engine. The constructor returns before the engine is
        /// up; StartComplete reports when start-up has finished.
        /// </summary>
        public FendaDorHost(string appID, string customerID, IRemoteFileSystem rfs, IMessagePushPop mpp, IPAWebService webService, string masterID, bool bNewCircleLimitedFunctionality, bool startFileSyncImmediately, string customerToken)
        {
            // IMPORTANT: when creating mocks update this section
            // This is necessary so that the set-up (according to protocol) can complete without initiating file sync
            m_cloudFS   = rfs;
            m_msgPusher = mpp;
            m_webService = webService;
            MPFID            = masterID;
            m_filesToSync   = new List<FileDetails>();

            // Both IDs are lower-cased once here, so folder names and ID comparisons all use one
            // form.
            AppID          = appID.ToLower();
            CustomerID     = customerID.ToLower();
            // The per-circle folder is created before anything below reads or writes key or
            // settings files inside it.
            m_appFolder = FendaDorConfig.FendaDorFolder(AppID);
            UsefulFunctions.EnsureFolderExists(m_appFolder);
            
            bool bNewKeys = false;
            // Keys are generated only for a new circle in limited mode. A full host uses the key
            // files already on disk.
            if (bNewCircleLimitedFunctionality)
            {
                HandleKeyGeneration(out bNewKeys);
            }

            if (!bNewCircleLimitedFunctionality)
            {
                // The circle public key passed here is read from circle.pub, and is an empty
                // string if that file does not exist yet.
                m_cloudFS.Initialize(m_appFolder, FendaDorConfig.DeviceProfileID, appID, FendaDorConfig.PublicKey, CirclePublicKey, customerID, customerToken, true);

                PeerCache = new PeerCacheMgr(this);

                PaGroupCache = new PaGroupMgr(this);

                MasterProfileSettings.GetMasterProfileSettingsForThisDevice(this, masterID);

                NotificationHub = new NotificationHubHost(this);

                PvmTracker = new SysObjectTrackerHost(this);
            }

            // ORDER IS IMPORTANT
            SoMgr = new SharedSettingManager(this);
            SoMgr.Initialize(); // Note initialize is called LOCALLY only, and becomes a no-op if we've had a rejoin

            // Built after SoMgr, and needed by the key recording just below and by the engine.
            FileMapManager = new FileMapManager(this); // no need to initialize files are created dynamically

            #region Record my circle public key
            // Only true when HandleKeyGeneration created keys in limited mode.
            if (bNewKeys)
            {
                string    pubFilePath = Path.Combine(GetChannelOrCircleFolder(string.Empty), "circle.pub");

                // It's important that we record our PUBLIC key right away as a file so that we can add it
                //  in a manner that is consistent with all other files (we want to add it while waiting for
                //  our filesystem mapping to be initialized.)
                FileMapManager.RecordPrivateFile(string.Empty, pubFilePath, false, false, false, false, false);
            }
            #endregion

            // Must come after SoMgr.Initialize, because the logger name reads
            // Settings.DisplayName.
            circleLogger = Logging.GetSubLogger(string.Format("{0}-{1}", Settings.DisplayName, AppID));
            circleLogger.InfoFormat ("The DeviceProfileID is {0} and MasterProfileID is {1}", FendaDorConfig.DeviceProfileID, masterID);

            // The engine starts last, so SoMgr, FileMapManager, PeerCache and NotificationHub all
            // exist before its task uses them.
            if (!bNewCircleLimitedFunctionality)
            {
                StartFullCircleEngine(startFileSyncImmediately);
            }
        }



        /// <summary>
        /// Runs start-up on a long-running task: restore the first-sync flag, retry the mandatory
        /// tasks until they pass or the app stops, build the message caches, unread helper and
        /// device object, connect messaging and file sync, start the timers and SQL host, announce
        /// the host, and queue one-time maintenance. An exception stops the rest of the sequence
        /// and is only logged.
        /// </summary>
        private void StartFullCircleEngine(bool startFileSyncImmediately)
        {
            // shouldn't block creation of the host
            Task.Factory.StartNew(() =>
            {
                try
                {
                    bool bRejoin = false;
                    // Read from the persisted config here, because both backend message handlers
                    // test the in-memory flag for every incoming message.
                    m_HasCompletedPvmSyncEver = GetHasCompletedPvmSyncEver(true);

                    // Blocks this task, possibly for a long time, since failed passes are retried
                    // every 30 s. Nothing below runs until it succeeds.
                    if ( MandatoryPreStartupTasks (out bRejoin))
                    {
                        // The device's own message cache is prepared before master profiles load,
                        // then a cache for every device listed in the circle settings file.
                        PeerCache.PrepareEmptyMessageCacheForDevice(FendaDorConfig.DeviceProfileID);
                        PeerCache.LoadMasterProfilesFromDisk();
                        PeerCache.PrepareEmptyMessageCacheForAllDevicesInCircleSettingsFile();

                        NotificationHub.PostMPFLoadInit();

                        m_unread = new UnreadHelper(FendaDorConfig.UserScratchPad(AppID), this);
                        // The device-dependent implementation is created by reflection from the
                        // type ClientShared registers, so that type needs a public parameterless
                        // constructor.
                        m_device = (IDeviceDependant)Activator.CreateInstance(ClientShared.Instance.DeviceDependant);

                        m_recentlyDownloaded = new Dictionary<string, DateTime>(new PathComparer());

                        // Starts its own tasks and returns at once, so the timers created below
                        // may fire before real-time messaging is connected.
                        StartCloudMessagingAndFileSync(startFileSyncImmediately);

                        // First tick after 2 s, then every 120 s.
                        m_BackgroundTimer = new Timer(MainTimerRoutine, null, BACKGROUND_TIMER_STARTUP_INTERVAL, BACKGROUND_TIMER_INTERVAL);

                        m_DebugTimer = new Timer(DebugTimerRoutine, null, SLEEP_MS_BETWEEN_MANDATORY_TASK_RETRIES, SLEEP_MS_BETWEEN_MANDATORY_TASK_RETRIES);

                        // Created after the timers, so code reached from timers or messages meets
                        // a null PaSql for a short time. SetLastReadTime waits for it.
                        PaSql = new PaSqlHost(this);
                        
                        // Tells the rest of the client this host is ready, passing whether
                        // start-up went through a rejoin.
                        ClientShared.Instance.RaiseOnNewFendaDor(AppID, this, bRejoin);

                        StartupOneTimeBackgroundTasks();
                    }
                    else
                    {
                        log.WarnFormat ("{0} MandatoryPreStartupTasks failed - cannot start circle.",  new StackFrame().GetMethod().Name);
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => startFileSyncImmediately));
                }
            
                // Reached after success, failure and exceptions alike.
                StartComplete = true;

            }, TaskCreationOptions.LongRunning);
        }


        /// <summary>
        /// Loops until two conditions hold: the device is out of rejoin mode, fetching its cloud
        /// files first if it was in it, and the initial quick sync of system files has run once.
        /// Each finished step is saved to client settings, so a restart skips it. Returns true at
        /// once when the circle has no config entry.
        /// </summary>
        private bool MandatoryPreStartupTasks(out bool wasRejoin)
        {
            // probably want to call this from a new thread, not the main thread, as we want to loop continuously until it succeeds.
            // another option is to return something and block in host until a result is gotten.
            bool allSuccess = false;
            wasRejoin       = false;

            // rejoin
            bool rejoinOK    = false;

            // store at the circle level
            bool quickSyncOk = false;

            ClientCircleConfig circleCfg = FendaDorConfig.GetCircleConfigFromAppID(AppID);
            if (circleCfg == null)
            {
                // go with it
                EH.StdLog("Could not get circle info from Settings, Totally unexpected but we will let circle startup anyway", log, 70000, null, true, null, EH.Kv(() => AppID));
                // With no config entry, start-up goes ahead without the rejoin and quick-sync
                // steps.
                allSuccess = true;
            }
            else
            {
                do
                {
                    if (!rejoinOK) // only do this once - inside do-while because in rare event of multiple rejoins a second one could come
                    {
                        if (!circleCfg.DeviceInRejoinMode) // normal case
                        {
                            rejoinOK = true; // we don't need to rejoin
                        }
                        else
                        {
                            // When this returns false, rejoinOK stays false, the quick sync is
                            // skipped and the whole pass is retried after the sleep.
                            rejoinOK = FileMapManager.RejoinFetchCloudFilesForThisDevice();
                            if (rejoinOK)
                            {
                                wasRejoin = true;
                                // Client settings are shared by all circles, so the flag change
                                // and Save happen under the global settings mutex.
                                using (new PaMutex (ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true ))
                                {
                                    circleCfg.DeviceInRejoinMode = false;
                                    FendaDorConfig.Settings.Save();
                                }
                            }
                        }
                    }

                    // Most likely this will only be successful if there was as rejoin
                    // because that's the only scenario where syssettings won't be available
                    // locally for this host.
                    if (rejoinOK)
                    {
                        // Once recorded, the quick sync is never repeated on later starts.
                        if (circleCfg.HasCompletedInitialSync2)
                        {
                            quickSyncOk = true;
                        }
                        else
                        {
                            // Taken without waiting. If another host holds it, OwnsMutex is false
                            // and quickSyncOk stays false, so this pass waits 30 s and tries
                            // again.
                            using (PaMutex pmutx = new PaMutex(MUTEX_QUICK_SYNC, PaConstants.Threading.MUTEX_NO_WAIT, false)) // Might be taken already
                            {
                                if (pmutx.OwnsMutex)
                                {
                                    // The true argument asks for local copies of the system files
                                    // to be overwritten.
                                    quickSyncOk = FileMapManager.DownloadQuickSyncSysFiles(true); // overwrite: most likely scenario anyway
                                }
                            }

                            if (quickSyncOk)
                            {
                                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                                {
                                    circleCfg.HasCompletedInitialSync2 = true;
                                    FendaDorConfig.Settings.Save();
                                }
                            }
                        }
                    }

                    // Worked case: a device in rejoin mode whose fetch fails on the first pass and
                    // succeeds on the second runs two passes with one 30 s sleep between them. It
                    // leaves with wasRejoin true.
                    if (rejoinOK && quickSyncOk)
                    {
                        allSuccess = true;
                        break;
                    }

                    log.InfoFormat ("{0} failed... Waiting a while before retrying. CircleID:{1}  RejoinOK:{2}  quickSyncOK:{3}",
                        new StackFrame().GetMethod().Name, AppID , rejoinOK, quickSyncOk);

                } while (ClientShared.SleepSafe(SLEEP_MS_BETWEEN_MANDATORY_TASK_RETRIES));

                // Reached only when SleepSafe ended the loop, so the circle is not started.
                if (!allSuccess)
                {
                    return false;// else we are stopping
                }
            }



            log.InfoFormat ("{0}-{1} returning {2}",  new StackFrame().GetMethod().Name, AppID, allSuccess);
            return allSuccess;
        }

        /// <summary>
        /// Connects real-time messaging on one task and starts the delayed file-sync task on
        /// another. Both return at once.
        /// </summary>
        private void StartCloudMessagingAndFileSync(bool startFileSyncImmediately)
        {
            log.InfoFormat("PAH ready to begin accepting RTMs (connecting cloud listener and attaching NewCloudRealTimeMessageCallback) AppID:{0}", AppID);
            
            // The cloud file system object is initialized through its IMessagePushPop interface
            // first. Then the callback is set on m_msgPusher, and only then is the online status
            // posted.
            Task.Factory.StartNew(() => 
            {
                // Connect to the SignalR system to receive and send messages
                // start receiving messages after we have initialized FM
                    log.InfoFormat ("{0}-{1} async is about to call IMessagePushPop).Initialize",  new StackFrame().GetMethod().Name, AppID);
                    ((IMessagePushPop) m_cloudFS).Initialize(m_appFolder, FendaDorConfig.DeviceProfileID, AppID);
                    // From here on, each real-time message for this circle reaches
                    // NewCloudRealTimeMessageCallback.
                    m_msgPusher.SetNewCloudRealTimeMessageCallback(NewCloudRealTimeMessageCallback);
                    log.InfoFormat ("{0}-{1} SetNewCloudRealTimeMessageCallback done",  new StackFrame().GetMethod().Name, AppID);
                    // Unencrypted status message built by SendMessageForThisDevice, which posts it
                    // on yet another task.
                    SendMessageForThisDevice(MessageTypes.UserStatusOnline, MessageSubTypes.APresentationIsNotNeeded); // we want to post this message regardless
                    log.InfoFormat ("{0}-{1} posted user online message, async done",  new StackFrame().GetMethod().Name, AppID);
            });
            
            // background, OK to spend a little longer
            StartFileSyncSmartWaitAsync(startFileSyncImmediately);
        }

       
        /// <summary>
        /// Public so callers can start file sync again. With bStartFileSyncImmediately false it
        /// waits a random time first.
        /// </summary>
        public void StartFileSyncSmartWaitAsync(bool bStartFileSyncImmediately)
        {
            Task.Factory.StartNew(() =>
            {
                // Start th eFMM, but first, wait some random amount of time, to be sure that all our peers are back from
                // whatever it was they did when a configuration message was received. Otherwise, the hashing calls
                // from many peers might interfere with what this circle is doing and cause the app to hang during startup.
                // After a while some peer will always start sync up
                // startFileSyncImmediately begins attempting to sync immediately without waiting.
                // this is useful in a rejoin scenario, if there was only one circle in the settings file, this will
                // enable us to show the welcome back message immediately instead of having to wait 20s or so

                bool bProceed = true;
                if (!bStartFileSyncImmediately)
                {
                    // Random.Next's upper bound is exclusive, so the wait is 8000 to 24999 ms. A
                    // draw of 12000, for example, starts the file map manager about 12 s after
                    // this task begins.
                    int wait = ClientShared.RandomGenerator.Next(8000, 25000);
                    log.InfoFormat("PAH {0} waiting {1} ms to begin file sync", AppID, wait);

                    // if we get a signal to woke up, or a mandatory msg bypasses the wait, don't worry about starting from FMM at this point
                    bProceed = ClientShared.SleepSafe(wait);
                }

                // When the wait is interrupted, the file map manager is not started here.
                if (bProceed)
                {
                    FileMapManager.Start();
                }
            
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Stops the file map manager and cancels cloud downloads. Wakeup restarts the manager;
        /// messaging and timers keep running throughout.
        /// </summary>
        public void GoToSleep()
        {
            log.InfoFormat("{0} was called for a host - stopping FMM And cancelling active downloads...", new StackFrame().GetMethod().Name);
            FileMapManager.Stop();
            m_cloudFS.CancelActiveDownloads();
        }

        /// <summary>
        /// Does nothing while the client is shutting down, so a late wake-up cannot restart sync
        /// during shutdown.
        /// </summary>
        public void Wakeup()
        {
            if (!ClientShared.ShuttingDown)
            {
                log.InfoFormat("{0} was called for a host - starting FMM...", new StackFrame().GetMethod().Name);
                FileMapManager.Start();
            }
        }

        /// <summary>
        /// Creates the circle's symmetric key file and RSA pair only when circle.aes does not
        /// exist, so an existing circle keeps its keys. bNewKeys tells the constructor whether to
        /// record the new public key in the file map. Exceptions are logged.
        /// </summary>
        private void HandleKeyGeneration(out bool bNewKeys)
        {
            bNewKeys = false;

            try
            {
                string symmFile = Path.Combine(GetChannelOrCircleFolder(string.Empty), "circle.aes");
                // circle.aes alone decides. If it exists, circle.pub and circle.pvk are left as
                // they are.
                if (!File.Exists(symmFile))
                {
                    log.InfoFormat("{0} about to generate new pub/piv key pair", new StackFrame().GetMethod().Name);
                    ElapsedTimer aesTimer = new ElapsedTimer("EncryptionCore.BuildAES");
                    // BuildAES writes the symmetric key file to the given path itself.
                    EncryptionCore.BuildAES(symmFile);
                    aesTimer.ElapsedMs("DONE");
                    ElapsedTimer et = new ElapsedTimer("EncryptionCore.RSACryptoServiceProvider");
                    // A 2048-bit RSA key. ToXmlString(true) includes the private parameters, while
                    // ToXmlString(false) holds only the public modulus and exponent.
                    var provider = new RSACryptoServiceProvider(2048);
                    string privKey = provider.ToXmlString(true);
                    et.ElapsedMs("priv gen");
                    string pubKey = provider.ToXmlString(false);
                    et.ElapsedMs("pub gen");

                    // Set before the key writes below, so it is true even if one of those writes
                    // then throws.
                    bNewKeys = true;
                    CirclePrivateKey = privKey;
                    CirclePublicKey  = pubKey;
                    log.InfoFormat("{0} generated new pub/piv key pair", new StackFrame().GetMethod().Name);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Stops this host in order: flag it stopped, disable both timers, cancel downloads, post
        /// the offline status, shut down real-time messaging, stop file sync. Errors are logged,
        /// not thrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                log.InfoFormat ("{0} called for circle:{1}",  new StackFrame().GetMethod().Name, AppID);
                // Set first so timer callbacks already running or queued return early.
                Stopped = true;
                // Timeout.Infinite for both due time and period disables the timer without
                // disposing it. The null-conditional covers a host whose start-up never created
                // the timer.
                m_BackgroundTimer      ?.Change(Timeout.Infinite, Timeout.Infinite);

                if (m_DebugTimer != null)
                {
                    m_DebugTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                
                m_cloudFS.CancelActiveDownloads();

                // The offline message is posted on a task. The sleep below gives that task 1.5 s
                // before the pusher is shut down.
                SendMessageForThisDevice(MessageTypes.UserStatusOffline, MessageSubTypes.APresentationIsNotNeeded);
                Thread.Sleep(SLEEP_MS_WAITING_FOR_PASQL);
                m_msgPusher.Shutdown();
                FileMapManager.Stop();

                log.InfoFormat("{0} is DONE for circle:{1}",  new StackFrame().GetMethod().Name, AppID);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, EH.Kv( () => AppID));
            }
        }


        /// <summary>
        /// Records the priority and passes it to the pusher. Switching to Foreground also
        /// reschedules the background timer to fire in 2 s.
        /// </summary>
        public void SetSyncPriority(SyncPriority priority)
        {
            try
            {
                log.InfoFormat ("{0} setting priority to {1}, it currently is {2} for circle {3}",  new StackFrame().GetMethod().Name, priority, m_syncPriority, AppID);
                // Compared before the assignment, so only a real change triggers the early timer
                // run.
                bool priorityChange = m_syncPriority != priority;

                m_syncPriority = priority;

                if (m_msgPusher != null)
                {
                    m_msgPusher.SetPriority(priority);
                }

                // Example: Background to Foreground reschedules the timer. Foreground to
                // Foreground, or any switch to Background, leaves it alone.
                if (priorityChange && (m_syncPriority == SyncPriority.Foreground))
                {
                    if (m_BackgroundTimer != null)
                    {
                        // We have sync priority changed back to high, invoke the timer, so we will immediately look for file updates w/o wait for timer
                        m_BackgroundTimer.Change(BACKGROUND_TIMER_STARTUP_INTERVAL, BACKGROUND_TIMER_INTERVAL);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, EH.Kv( () => priority));
            }
        }


        /// <summary>
        /// Runs every 120 s after a 2 s start. Peer status updates and queued cloud jobs run only
        /// in Foreground; verification requests and notification dismissals run on every tick.
        /// </summary>
        private void MainTimerRoutine(object state)
        {
            if (Stopped) return; // extra protection against cpu/disk usage 

            #region startup cleanup
            if (m_syncPriority == SyncPriority.Foreground)
            {
                // update users who just turned green
                PeerCache.UpdatePeerStatus();

                // Process as many jobs, as needed until we run out
                // Things can accumulate when the circle is locally accessing the file and there's many
                // changes happening from peers
                QueuedCloudUpdateJob.ProcessQueuedJobs(this);
            }

            // Returns quickly when no pending invite carries an auth code.
            ProcessAnyVerificationRequests();
            #endregion

            NotificationHub.PeriodicProcessLocalDismissals();
        }

        /// <summary>
        /// Every 30 s, and in Foreground only, logs the global hash counter and file sync
        /// statistics when the line differs from the last one logged. Exceptions are logged.
        /// </summary>
        private void DebugTimerRoutine(object state)
        {
            try
            {
                if (Stopped) return;

                if (m_syncPriority == SyncPriority.Foreground)
                {
                    if (this.FileMapManager != null)
                    {
                        FileSyncStatus ss = FileMapManager.GetFileSyncStats();
                        string hashDetails = string.Format("Total FileHashCount: {0} FileSyncStats circle:{1} - {2}", HashCrc32.HashFileCounterRead(), AppID, ss);
                        // Comparing the formatted line keeps a quiet circle from writing the same
                        // entry every 30 s.
                        if (hashDetails != m_lastDebugTimerLogged)
                        {
                            log.Info(hashDetails);
                            m_lastDebugTimerLogged = hashDetails;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }


      

        /// <summary>
        /// Runs four maintenance steps once, in the order shown, on a long-running task started at
        /// the end of engine start-up.
        /// </summary>
        private void StartupOneTimeBackgroundTasks()
        {
            // O.K. to do this without waiting.
            // This calls a webservice API - if there are any that are needed to start up the circle besides the ones needed for rejoin,
            // they should be handled up top with the web service call for rejoin not here because this is async, there is no order guarantee
            Task.Factory.StartNew(() =>
            {
                using (MethodLoggerX.Log(""))
                {
                    // wait a few seconds to process requests due to process timeout.
                    ProcessAnyVerificationRequests();

                    // must wait until peer profiles are loaded
                    EnsureChannelAESKeyForAllMembers();

                    // This can be here until every device has updated to a version where they self ensure this file
                    EnsureChannelAESFiles();

                    // Makes one web call per pending invite.
                    CleanupInvalidInvites();
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Reacts only to AESKeyNotFound messages. It waits 10 s on a task and then reruns
        /// EnsureChannelAESKeyForAllMembers, skipping it if the sleep is interrupted.
        /// </summary>
        private void HandleAESKeyNotFoundMsg(MessageWithUserID msg)
        {
            if (msg.MsgType == (int)MessageTypes.AESKeyNotFound)
            {
                Task.Factory.StartNew(() =>
                {
                    log.InfoFormat ("{0} got MessageTypes.AESKeyNotFound, will ensure keys in 10s...", new StackFrame().GetMethod().Name );

                    // there may be a wayward message that will cause many here, so wait a bit before
                    if (ClientShared.SleepSafe(10000)) 
                    {
                        EnsureChannelAESKeyForAllMembers();
                    }
                });
            }
        }

        // done in a try-catch because there is a race condition between the time that peer profiles are loaded and shared settings are loaded
        private void EnsureChannelAESKeyForAllMembers()
        {
            // Covers each normal topic whose key file is on this device and which has the current
            // user as a member. Every device of every member must have an encrypted copy of the
            // topic key in shared settings. Missing entries are collected and written in one
            // SCU_ChannelDeviceKeysManage call; nothing is written when all exist.
            try
            {
                using (MethodLoggerX.Log(""))
                {
                    string               myMPFID = GetMasterID();
                    // The platform data-protection type is created by reflection. Unprotect below
                    // turns the stored topic.aes bytes back into the raw key.
                    IProtectData         pd      = (IProtectData)Activator.CreateInstance(ClientShared.Instance.ProtectDataType);
                    List<DeviceKeysManage> txnDataList = new List<DeviceKeysManage>(); 


                    foreach (TopicMergedSettings tms in SoMgr.GetTopicsForTopicType(TopicType.NormalTopic))
                    {
                        string aesFileForChan = Path.Combine(GetChannelOrCircleFolder(tms.ID), "topic.aes");
                        // Topics with no local key file are skipped, since this device has nothing
                        // to hand out. EnsureChannelAESFiles creates that file when settings hold
                        // a key for this device.
                        if (File.Exists(aesFileForChan))
                        {
                            byte[] theAES = File.ReadAllBytes(aesFileForChan);
                            byte[] aesByte = pd.Unprotect(theAES);  // read data to B

                            // only read to ensure for channels we belong to
                            if (tms.PublicSettings.MembersMasterProfileIDs.Contains(myMPFID))
                            {
                                // must take each 
                                foreach (string mpfIdMember in tms.PublicSettings.MembersMasterProfileIDs)
                                {
                                    // Each member's devices are handled inside
                                    // EnsureTopicKeyForMPF. A member whose profile is not cached
                                    // is skipped with a warning.
                                    EnsureTopicKeyForMPF(txnDataList, tms, aesByte, mpfIdMember);
                                }
                            }
                        }
                    }

                    // some txns in a loop need to be invoked in a txn
                    if (txnDataList.Count > 0)
                    {
                        // One batch for all topics and devices, so the settings change is made in
                        // a single call.
                        SoMgr.SCU_ChannelDeviceKeysManage(txnDataList);
                    }
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, EH.Kv( () => AppID));
            }
        }

        /// <summary>
        /// Adds pending key entries for each device of one master profile. A device needs a file
        /// named {deviceProfileID}.pub in the circle folder. Without it the device is skipped and
        /// logged, and its key can be added on a later run once the file exists.
        /// </summary>
        private void EnsureTopicKeyForMPF(List<DeviceKeysManage> txnDataList, TopicMergedSettings cms, byte[] aesByte, string mpfID)
        {
            try
            {
                MasterProfileSettings mpfForMemberDevice = PeerCache.GetMasterProfileByID(mpfID);
                if (mpfForMemberDevice == null) 
                {
                    log.WarnFormat ("Unable to find master profile {0}", mpfID);
                    return;
                }

                foreach (DeviceProfileInfo memberDevice in mpfForMemberDevice.MasterProfileDeviceProfiles)
                {
                    string deviceProfileIDForMemberDevice = memberDevice.DeviceProfileID;
                    
                    // Example: device ID abc gives the path {circle folder}/abc.pub.
                    string pubKeyToEncryptForMemberDevice = Path.Combine(GetChannelOrCircleFolder(string.Empty), string.Format("{0}{1}", deviceProfileIDForMemberDevice, ".pub"));
                    if (!File.Exists(pubKeyToEncryptForMemberDevice))
                    {
                        log.WarnFormat ("{0} cannot ensure channel '{5}' key for device '{1}' ({2}) which belongs to '{3}'. No public key file for this device at path: {4}", 
                                        new StackFrame().GetMethod().Name, memberDevice.DeviceName, memberDevice.Platform, mpfForMemberDevice.MasterProfileDisplayName, pubKeyToEncryptForMemberDevice, cms?.PrivateSettings?.Name);
                        continue;
                    }

                    EnsureTopicKeyForDevice(txnDataList, cms, aesByte, deviceProfileIDForMemberDevice, pubKeyToEncryptForMemberDevice, mpfForMemberDevice);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, EH.Kv( () => mpfID));
            }
        }

        /// <summary>
        /// Encrypts the raw topic key with the device's RSA public key. A MEMBER_ADD is queued only
        /// when shared settings hold no key for that device ID, compared case-insensitively, so
        /// existing entries are never replaced here.
        /// </summary>
        private static void EnsureTopicKeyForDevice(List<DeviceKeysManage> txnDataList, TopicMergedSettings cms, byte[] aesByte, string deviceID, string pubFile, MasterProfileSettings mpf)
        {
            try
            {
                string         encData = EncryptionCore.Encrypt2k(File.ReadAllText(pubFile), aesByte);
                string existingDeviceKeyData = cms.PublicSettings.DeviceAESKeys.Where(qry => qry.Key.EqualsInsensitive(deviceID)).Select(qry => qry.Value).FirstOrDefault();
                
                // An empty stored value counts as missing, the same as no entry.
                if (existingDeviceKeyData.IsNullEmpty())
                {
                    txnDataList.Add(new DeviceKeysManage { Action = MemberManageAction.MEMBER_ADD, TopicID = cms.ID, DeviceID = deviceID, EncryptedDeviceKey = encData });
                    log.InfoFormat ("{0} added a txn for channel {1} ({2}) MPF:{3} deviceID {4}", new StackFrame().GetMethod().Name, cms?.PrivateSettings?.Name, cms?.ID, mpf?.MasterProfileDisplayName, deviceID);
                }                
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, EH.Kv(() =>  pubFile), EH.Kv(() => deviceID));
            }
        }

        /// <summary>
        /// Covers each normal topic that has no local topic.aes but whose shared settings hold a
        /// key for this device. That key is decrypted with the device private key, protected for
        /// local storage and written as topic.aes. A failed decryption is logged and the topic is
        /// skipped.
        /// </summary>
        private void EnsureChannelAESFiles()
        {
            try
            {
                using (MethodLoggerX.Log(""))
                {
                    IProtectData pd = (IProtectData)Activator.CreateInstance(ClientShared.Instance.ProtectDataType);
                    foreach (TopicMergedSettings tms in SoMgr.GetTopicsForTopicType(TopicType.NormalTopic))
                    {
                        string aesFileForChan = Path.Combine(GetChannelOrCircleFolder(tms.ID), "topic.aes");
                        // Both conditions are needed: an existing key file is never overwritten,
                        // and a topic with no entry for this device has nothing to decrypt.
                        if (!File.Exists(aesFileForChan) && tms.PublicSettings.DeviceAESKeys.ContainsKey(FendaDorConfig.DeviceProfileID))
                        {
                            log.InfoFormat ("{0} found a channel '{1}' ({2}) with no AES topic key on disk. Creating it now.", new StackFrame().GetMethod().Name, tms.PrivateSettings.Name, tms.ID );
                            string encData = tms.PublicSettings.DeviceAESKeys[FendaDorConfig.DeviceProfileID];

                            // Decrypt2kToBytes returns null on failure, and that case is logged
                            // and skipped rather than thrown.
                            byte[] encByte = EncryptionCore.Decrypt2kToBytes(FendaDorConfig.PrivateKey, encData);
                            if (encByte == null)
                            {
                                log.ErrorFormat("{0} decryption of Topic AES key failed -> {1}", new StackFrame().GetMethod().Name, encData);
                            }
                            else
                            {
                                // Stored protected, the same form EnsureChannelAESKeyForAllMembers
                                // unprotects when it reads the file.
                                byte[] theAES = pd.Protect(encByte);
                                Paths.EnsureFolderExistsForFile(aesFileForChan);
                                File.WriteAllBytes(aesFileForChan, theAES);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, EH.Kv( () => AppID));
            }

        }
        #region Communicate

            #region Send messages
            /// <summary>
            /// Main path for user-visible messages. A MarkupText that SpecialCommands handles is
            /// neither saved nor sent: OnSystemInternalInfoMessage gets its reply and null is
            /// returned. Anything else is appended to the local message file, sent encrypted and by
            /// default processed locally, and the unencrypted copy is returned. Any exception gives
            /// null.
            /// </summary>
            public MessageWithUserID SaveMessageSendEncrypted(MessageTypes msgType, 
                                                              MessageSubTypes msgSubType, 
                                                              string markup, 
                                                              string channelID, 
                                                              string context, 
                                                              string objectPath,
                                                              string base64data,
                                                              string addtlJsonDetails,
                                                              bool processLocalBackendAlso = true)
            {
                MessageWithUserID msg = null;

                try
                {
                    var scInfo = new SpecialCommandInfo();
                    // Only MarkupText is inspected. Other types get a newly constructed
                    // SpecialCommandInfo back.
                    scInfo = ProcessSpecialCommands(msgType, markup, this, channelID);

                    if (scInfo.DidProcess)
                    {
                        OnSystemInternalInfoMessage?.Invoke(this, new SystemInfoMessageEventArgs { AppID = this.AppID,
                                                                                                   SystemInternalInfoMessageText = scInfo.EndUserMessage });
                    }
                    else
                    {
                        // Written to the local message file before it is sent, so it is on disk
                        // even if posting later fails.
                        SavedMessage sm = SaveMessage(G.TimeFix.UtcNow, msgType, msgSubType, channelID, objectPath, context, markup, base64data, addtlJsonDetails);
                        msg = SendMessageEncrypted(sm, processLocalBackendAlso);
                    }
                }
                catch (Exception ex)
                {
                    msg = null;
                    EH.StdLogException(log, ex, EH.Kv( () => msgType), EH.Kv( () => msgSubType), EH.Kv( () => markup), 
                        EH.Kv( () => channelID), EH.Kv( () => context), EH.Kv( () => objectPath), EH.Kv( () => base64data), EH.Kv( () => addtlJsonDetails));
                }

                return msg;
            }

            // transient, fire-and-forget send message to peers.
            public MessageWithUserID SendTransientEncrypted(MessageTypes msgType, 
                                                            MessageSubTypes msgSubType, 
                                                            string markup, 
                                                            string channelID, 
                                                            string context, 
                                                            string objectPath,
                                                            string base64data,
                                                            string addtlJsonDetails,
                                                            bool processLocalBackendAlso = false)
            {
                // Builds the SavedMessage without writing it, so the message exists only on the
                // wire. Local processing is off unless the caller asks for it.
                MessageWithUserID msg = null;
                try
                {
                    SavedMessage sm = new SavedMessage(G.TimeFix.UtcNow, msgType, msgSubType, channelID, objectPath, context, markup, base64data, addtlJsonDetails);
                    msg = SendMessageEncrypted(sm, processLocalBackendAlso);
                }
                catch (Exception ex)
                {
                    msg = null;
                    EH.StdLogException(log, ex, EH.Kv( () => msgType), EH.Kv( () => msgSubType), EH.Kv( () => markup), 
                        EH.Kv( () => channelID), EH.Kv( () => context), EH.Kv( () => objectPath), EH.Kv( () => base64data), EH.Kv( () => addtlJsonDetails));
                }

                return msg;
            }

            // Normally 'ProcessLocalBackendAlso' is false because the local backend doesn't need to process it's own message
            // But some special messages, such as a MarkupText message requesting the UI to display a temporary notification,
            //  need to be processed locally.
            // This is also true for inter-process communication over P2P message, except it's not possible because
            //  the P2P sys doesn't deliver messages to itself. So a timer is used to process these messages locally that
            //  would come from another machine in the future.
            private SpecialCommandInfo ProcessSpecialCommands(MessageTypes msgType, string markup, FendaDorHost host, string channelID)
            {
                // A failing command leaves outInfo as newly constructed, and the message is then
                // treated like any other.
                var outInfo = new SpecialCommandInfo();

                try
                {
                    if (msgType == MessageTypes.MarkupText)
                    {
                        outInfo = SpecialCommands.ProcessSpecialCommand(markup, host, channelID);                    
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => markup), EH.Kv( () => msgType));
                }

                return outInfo;
            }
        #endregion

        /// <summary>
        /// Records a settings change as a message. The object is serialized into the message's
        /// additional JSON, saved with no topic, sent encrypted and processed locally. Failures are
        /// logged together with the JSON that was built.
        /// </summary>
        private void TripleBlastRecordJsonMessage(MessageTypes msgType, object dataToSerialize)
        {
            string adata = string.Empty;

            try
            {
                DateTime msgTime     = G.TimeFix.UtcNow;
                // Kept in adata so the catch block can log the JSON even when a later step fails.
                string   addtlJson   = JsonConvert.SerializeObject(dataToSerialize);
                adata                = addtlJson;
                                                 
                SavedMessage sm = SaveMessage(msgTime, 
                                              msgType, 
                                              MessageSubTypes.APresentationIsNotNeeded, 
                                              string.Empty, 
                                              string.Empty, 
                                              string.Empty, 
                                              string.Empty, 
                                              string.Empty, 
                                              addtlJson);

                // Local processing is on, so this device's own managers see the change the same
                // way peers do.
                MessageWithUserID msg   = SendMessageEncrypted(sm, true);

                log.InfoFormat("{0} sent message of type {1}",  new StackFrame().GetMethod().Name, msg.GetMsgTypeString());
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, EH.Kv( () => msgType), EH.Kv( () => adata));
            }
        }
        #endregion









        #region Public Methods
        #region Circle & Channel Create & Settings

            /// <summary>
            /// Checks the customer token, takes a new GUID as circle ID, and builds a first host to
            /// initialize the cloud file system and provision the circle. On success it builds the
            /// real host with the first host's master ID, writes the circle settings, announces
            /// them and forces a sync. outHost stays null on any failure, and ret carries the
            /// reason.
            /// </summary>
            public static dtoResult CreateNewCircle(string name, string desc, string deviceProfileID, string customerID, string customerToken, out FendaDorHost outHost)
            {
                outHost = null;
                
                dtoResult ret = new dtoResult();
                try
                {
                    ret = ClientShared.Instance.CheckCustomerAuthToken(customerID, customerToken);
                    if (ret.Result)
                    {
                        // The GUID becomes both the circle ID and the name of the circle's folder.
                        string outGuid = System.Guid.NewGuid().ToString();

                        // this must be called before the host is created because there is an abort in constructor post creation
                        // if we don't have files that we then try to sync ... there will be no connection, and no config file could be made locally.
                        // notice this uses a generic host, not a true circle host
                        string csasPath = Path.Combine(FendaDorConfig.FendaDorFolder(outGuid), "CircleSAS.json");
                        var newHost     = ClientShared.Instance.CreateNewHost(customerID, customerToken, outGuid, false, string.Empty);
                        string masterID = newHost.GetMasterID();
                        newHost.CloudFS.Initialize(newHost.GetAppFolder(), FendaDorConfig.DeviceProfileID, newHost.AppID, FendaDorConfig.PublicKey, newHost.CirclePublicKey, customerID, customerToken, false);
                        // A false Result skips everything below, so outHost remains null.
                        ret           = newHost.CloudFS.ProvisionAzureNewCircle(csasPath, ClientShared.Instance.m_webService);

                        // if we don't succeed now, provisioninig will be retried during FMM.
                        if (ret.Result)
                        {
                            // A blank settings object, so only the fields set below are sent as
                            // values.
                            AppSettings circ =   AppSettings.GetBlank();

                            circ.DisplayName = name;
                            circ.Description  = desc;
                            // circ.PublicKey is already set as part of CreateNewHost
                            // circ.UniqueID  is already set as part of CreateNewHost
                            circ.PublisherUID  = deviceProfileID;

                            // this must be called a second time after the inital creation, because, the first time, host will not exist
                            var newHost2 = ClientShared.Instance.CreateNewHost(customerID, customerToken, outGuid, true, masterID);
                            // When the second host cannot be created, outHost stays null and
                            // ret.MessageText explains why.
                            if (newHost2 == null )
                            {
                                ret.MessageText = "Unable to create new circle.";
                            }
                            else
                            {
                                circ.ID = outGuid;
                                
                                // the trio code was moved into an Async task because this rountine could be awaited on by caller
                                // AND the main thread can stall waiting for results ...
                                // ... so the call thread itself has to wait-until-the-end in order to avoid appearance of thread interactions
                                Task.Factory.StartNew(() => 
                                                          {
                                                            // Bypass normal method of TripleBlastRecordJsonMessage because host isn't created yet
                                                            newHost2.SoMgr.SCU_CircleAddUpdate(circ, true);
                                                            // The settings change and its message run on a task
                                                            // the caller waits for. An exception inside surfaces
                                                            // from Wait as an AggregateException and lands in
                                                            // the catch below.
                                                            newHost2.TripleBlastRecordJsonMessage(MessageTypes.CircleAddUpdate, circ);
                                                          }).Wait();

                                // #568 - Force sync for circles. Even if publishing didn't happen yet, essential to keep this here 
                                newHost2.FileMapManager.SyncNow(false);

                                // Assigned only after settings, announcement and sync request have
                                // all been issued.
                                outHost = newHost2;
                                
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => name), EH.Kv( () => desc), EH.Kv( () => deviceProfileID), EH.Kv( () => customerID));
                    ret.MessageText = string.Format ("Unable to create the new circle: {0}", ex.Message);
                }

                log.InfoFormat ("{0} returning {1}", new StackFrame().GetMethod().Name, ret);
                return ret;
            }

            /// <summary>
            /// Sends only what changed: a blank settings object gets DisplayName or Description
            /// only when the value differs from the current one, plus the ID. A circleID that is
            /// not this host's is only logged. Exceptions from the waited task reach the caller.
            /// </summary>
            public void UpdateCircle(string circleID, string name, string desc)
            {
                AppSettings s = AppSettings.GetBlank();

                // Both sides are lower-cased, so the ID match ignores case.
                if (circleID.ToLower() == AppID.ToLower())
                {
                    if (!Settings.DisplayName.Equals(name))
                    {
                        s.DisplayName = name;
                    }

                    if (!Settings.Description.Equals(desc))
                    {
                        s.Description = desc;
                    }

                    s.ID = circleID;

                    // the trio code was moved into an Async task because this rountine could be awaited on by caller
                    // AND the main thread can stall waiting for results ...
                    // ... so the call thread itself has to wait-until-the-end in order to avoid appearance of thread interactions
                    Task.Factory.StartNew(() => 
                                              {
                                                  SoMgr.SCU_CircleAddUpdate(s, false);
                                                  TripleBlastRecordJsonMessage(MessageTypes.CircleAddUpdate, s);
                                              }).Wait();

                    // #568 - Force sync for circles. Even if publishing didn't happen yet, essential to keep this here 
                    FileMapManager.SyncNow(false);
                }
                else
                {
                    EH.StdLog("IDs do not match", log, 70000, null, true, null, EH.Kv( () => AppID), EH.Kv( () => circleID));
                }
            }

            /// <summary>
            /// Same partial-update pattern for a topic's private settings. When the topic is
            /// unknown, csOld is null and only the ID is sent.
            /// </summary>
            public void TopicUpdate(string channelID, string name, string desc)
            {
                TopicPrivateSettings csOld = GetPrivateChannelSettingsByID(channelID);
                TopicPrivateSettings     cs    = TopicPrivateSettings.GetBlank();

                if (csOld != null && csOld.Name != name)
                {
                    cs.Name = name;
                }

                if (csOld != null && csOld.Description != desc)
                {
                    cs.Description = desc;
                }

                cs.ID = channelID;

                // Waited on without a try block, so a failure reaches the caller as an
                // AggregateException.
                Task.Factory.StartNew(() => 
                                          {
                                              SoMgr.SCU_ChannelAddUpdatePrivate (cs);
                                              TripleBlastRecordJsonMessage(MessageTypes.ChannelAddUpdate, cs);
                                          }).Wait();
            }


            /// <summary>
            /// Wraps TopicCreate in a dtoResult. A null topic becomes a failure with a retry
            /// message; a created topic is returned in ObjectData1.
            /// </summary>
            public dtoResult TopicCreate2(string name, string desc, string creatorDeviceProfileID, bool isPublicChannel, int channelType, ICircleManipulator channelCreator)
            {
                dtoResult ret = new dtoResult();

                try
                {
                    TopicPublicSettings cs = TopicCreate(name, desc, creatorDeviceProfileID, isPublicChannel, channelType, channelCreator);
                    if (cs == null)
                    {
                        ret.Failed(string.Format("Unable to create the new {0}, please try again later.", "topic"));
                    }
                    else 
                    {
                        // IMP: there is futher database / profile picture 'piggy bakc' code in js send to response method
                        ret.ObjectData1 = cs;
                        ret.Succeeded(string.Format("{0} '{1}' was created.", "topic".CapitalizeWord(), name));
                        ret.Result      = true;
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => name),  EH.Kv( () => desc),  EH.Kv( () => creatorDeviceProfileID),  EH.Kv( () => isPublicChannel),  EH.Kv( () => channelType));
                }

                return ret;
            }

            /// <summary>
            /// Creates a topic in a fixed order. Public settings come first, with a new lower-case
            /// GUID and the creator's master profile as first member. channelCreator is then
            /// notified, and private settings with name and creation time follow. A public topic is
            /// also announced in the default channel. Returns null when the new topic cannot be
            /// found afterwards.
            /// </summary>
            public TopicPublicSettings TopicCreate (string name, string desc, string creatorDeviceProfileID, bool isPublicChannel, int channelType, ICircleManipulator channelCreator)
            {
                TopicPublicSettings cs    = new TopicPublicSettings();

                #region Create public and private config info
                // Lower-cased, so the ID has the same form as the other IDs this host produces.
                cs.ID                         = System.Guid.NewGuid().ToString().ToLower();
                cs.MembersMasterProfileIDs    = new List<string>();

                log.InfoFormat ("{0} called with name:{1}  ID:{2}",new StackFrame().GetMethod().Name, name, cs.ID );
                // Always Add the person who is the Creator.
                string masterProfileID = PeerCache.GetMasterProfileCurrentUser().MasterProfileID;
                cs.MembersMasterProfileIDs.Add(masterProfileID);
                cs.CreatorID                  = creatorDeviceProfileID; 
                cs.IsPublicTopic              = isPublicChannel;
                cs.TopicType                  = channelType;
                cs.IsDeleted                  = false;

                // NOTE presently there is only one way to join a channel..., by being added, wheather by a human or a robot, so ...
                //        there is no functionality to update the channel without closing and re-entering it. all the ohter stuff like
                //        accept and download to upload happens globally in 'BackendProcessNewMessage'
                if (isPublicChannel)
                {
                    // Only public topics get version 1; private ones keep the default.
                    cs.Version      = 1;
                }

                // Both settings writes block on their tasks, so the private settings below are
                // written after the public ones.
                Task.Factory.StartNew(() => 
                {
                    SoMgr.SCU_ChannelAddUpdatePublicSettings(cs);
                }).Wait();



                // Notified between the public and the private settings writes.
                if (channelCreator != null)
                {
                    channelCreator.NewChannelCreated(cs.ID);
                }

                #region private settings
                TopicPrivateSettings cps    = new TopicPrivateSettings();
                // Trimmed here, so the stored name can differ from the argument.
                cps.Name                    = name.Trim();
                cps.Description             = desc;
                cps.ID                      = cs.ID; 
                cps.TopicCreateDateUtc      = G.TimeFix.UtcNow;
                #endregion
                Task.Factory.StartNew(() => 
                {
                    SoMgr.SCU_ChannelAddUpdatePrivate(cps);
                }).Wait();


                #region New Channel created event in general
                // Runs before the check below and does its own lookup, so a topic that failed to
                // appear is not announced.
                CreateEventInGeneralForNewTopic(cs, cps);
                #endregion
                #endregion
                // A null lookup means no merged topic came out of the two writes, and the caller
                // gets null instead of a half-made topic.
                if (GetMergedTopicByID(cs.ID) == null)
                {
                    // If we are here, then there were issues when creating a new channel and TopicID creates are not matching up, with this being the new temporary proper channel
                    // We need to remove this newly created channel id without which, dataset is inconsistent and would cause a crash if we select the General channel later.
                    log.WarnFormat ("{0} could not find new channel, create must have failed for {1}",new StackFrame().GetMethod().Name, name);
                    cs = null;
                }
                
                return cs;
            }



            /// <summary>
            /// Posts a system-generated MarkupText into the default channel announcing a new public
            /// topic and naming the current user. Nothing is posted for private topics or when the
            /// new topic cannot be found. Errors are logged.
            /// </summary>
            private void CreateEventInGeneralForNewTopic(TopicPublicSettings settings, TopicPrivateSettings cps)
            {
                try
                {
                    if (settings.IsPublicTopic.NullSafeToBool() && GetMergedTopicByID(settings.ID) != null)
                    {
                        string userName = PaConverters.GetUserNameForDeviceProfileID(this, string.Empty);

                        string genMessage = string.Format("A new topic '{0}' has been created by @{1}.", cps.Name, userName);


                        // The fixed ID is the one CreateDefaultTopic gives the default channel.
                        // The message is saved, sent encrypted and processed locally like any
                        // other.
                        SaveMessageSendEncrypted(MessageTypes.MarkupText,
                                          MessageSubTypes.SystemGeneratedMessage,
                                          genMessage,
                                          "87654321-a314-4202-b959-c981a6bc3c24",
                                          string.Empty, string.Empty, string.Empty, string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }
            }

            /// <summary>
            /// Builds the public settings of the default channel without saving them: fixed ID,
            /// normal type, public, marked as default, created by this device.
            /// </summary>
            public TopicPublicSettings CreateDefaultTopic()
            {
                TopicPublicSettings cs = null;

                try
                {
                    cs                           = new TopicPublicSettings();
                    // CreateEventInGeneralForNewTopic posts into this same ID, so both must change
                    // together.
                    cs.ID                        = "87654321-a314-4202-b959-c981a6bc3c24";
                    cs.TopicType                 = (int)TopicType.NormalTopic;
                    cs.CreatorID                 = FendaDorConfig.DeviceProfileID;
                    cs.IsPublicTopic             = true;
                    cs.IsDefaultChannel          = true;
                    cs.IsDeleted                 = false;
                } 
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }

                return cs;
            }

           

            /// <summary>
            /// Removes this user's master profile from one topic through SCU_ChannelMembersManage,
            /// which also fills ret, and announces the change. The call blocks until both steps
            /// finish.
            /// </summary>
            public dtoResult LeaveTopic(string channelID)
            {
                log.Info("LeaveChannel: " + channelID);
                dtoResult ret = new dtoResult();

                try
                {
                    string     masterProfileID = GetMasterID();
                    log.InfoFormat("Removing peer {0} from channel {1}", masterProfileID, channelID);

                    TopicMemberManage dto     = new TopicMemberManage();
                    dto.Action                 = MemberManageAction.MEMBER_REMOVE;
                    dto.TopicIDs                 = new List<string>();
                    dto.TopicIDs.Add(channelID);
                    dto.MemberMPFIDs         = new List<string>();
                    dto.MemberMPFIDs.Add(masterProfileID);

                    Task.Factory.StartNew(() => 
                                              {
                                                  SoMgr.SCU_ChannelMembersManage(dto, ret);
                                                  TripleBlastRecordJsonMessage(MessageTypes.ChannelMembersManage, dto);
                                              }).Wait();
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => channelID));
                    ret.MessageText = string.Format ("Unable to leave channel: {0}", ex.Message);
                }

                return ret;
            }

            // This will eventually be dropped in favor of LeaveTopic
            public dtoResult LeaveChannels(string[] channelIDs)
            {
                // Same as LeaveTopic for several topics in one dto, so one settings change and one
                // message cover them all.
                foreach (string channelIDToLeave in channelIDs)
                {
                    log.Info("leave channel: " + channelIDToLeave);
                }

                dtoResult ret = new dtoResult();

                try
                {
                    string myMasterProfileID = GetMasterID();

                    TopicMemberManage dto = new TopicMemberManage();
                    dto.Action = MemberManageAction.MEMBER_REMOVE;
                    dto.TopicIDs = new List<string>();
                    foreach (string channelIDToLeave in channelIDs)
                    {
                        dto.TopicIDs.Add(channelIDToLeave);
                    }
                    dto.MemberMPFIDs = new List<string>();
                    dto.MemberMPFIDs.Add(myMasterProfileID);

                    // Started first and waited on after UnBlockUI is set. The wait completes
                    // before return, so the caller always gets the finished result.
                    Task tmp = Task.Factory.StartNew(() =>
                    {
                        SoMgr.SCU_ChannelMembersManage(dto, ret);
                        TripleBlastRecordJsonMessage(MessageTypes.ChannelMembersManage, dto);
                    });

                    #region #664 Instruct UI to wait after a short while, until file sync completes before doing File Access
                    ret.UnBlockUI = true;

                    // Only need to wait for this outside case, because this serves effectively as a LeaveCircle
                    // We first need to relinquish control back to DialogCircleSettings so that there isn't a stall when RefreshLeftSide is called
        
                    tmp.Wait();

                    #endregion
                }
                catch (Exception ex)
                {
                    string chanIdsForLog = string.Empty;
                    if (channelIDs != null)
                    {
                        chanIdsForLog = string.Join(",", channelIDs);
                    }                    
                    EH.StdLogException(log, ex, EH.Kv( () => chanIdsForLog));
                    ret.MessageText = string.Format ("Unable to leave channel: {0}", ex.Message);
                }

                return ret;
            }

            /// <summary>
            /// Removes a master profile from the circle. All its known devices are marked removed
            /// in one message and settings change, then the profile is removed from the member
            /// roster. Removing oneself suppresses kick-out detection during these steps and runs
            /// the check once at the end. Returns Result true unless an exception occurred.
            /// </summary>
            public dtoResult RemoveMember(string mpfID)
            {
                dtoResult ret = new dtoResult();

                try
                {
                    // Case-insensitive comparison with this host's master ID.
                    if (mpfID.EqualsInsensitive(GetMasterID()))
                    {
                        // Set only when removing oneself, and reset before the explicit check that
                        // follows both updates.
                        SoMgr.BypassProfileKickoutDetection = true;
                    }


                    #region Cascade Remove to all devices in the profile.
                    GenericMemberManage gmmDevices   = null;
                     // its possible that you might not be able to locate this identity in your core
                    //  because of a disconnect from the cloud etc:  remove from profile list nevertheless:
                    MasterProfileSettings prof = PeerCache.GetMasterProfileByID(mpfID);
                    // A profile missing from the peer cache skips the device removal, but the
                    // roster removal below still runs.
                    if (prof != null)
                    {
                        gmmDevices = new GenericMemberManage();
                        gmmDevices.MemberIds = new List<string>();
                        foreach (DeviceProfileInfo dev in prof.MasterProfileDeviceProfiles)
                        {
                            gmmDevices.MemberIds.Add(dev.DeviceProfileID);
                        }

                        gmmDevices.NewStatus = MemberJoinStatus.Member_Removed;
                    }

                    if (gmmDevices != null)
                    {
                        // Here the message is posted before the settings change, the reverse of
                        // the order in RevokeDevice.
                        Task.Factory.StartNew(() =>
                        {
                            TripleBlastRecordJsonMessage(MessageTypes.MasterProfileDeviceManage, gmmDevices);
                            SoMgr.SCU_MasterProfileDeviceManage(gmmDevices);
                        }).Wait();
                    }
                    #endregion

                    // Update Active Roster
                    GenericMemberManage gmmCircleMember = new GenericMemberManage();
                    gmmCircleMember.MemberIds           = new List<string>();
                    gmmCircleMember.MemberIds.Add(mpfID);
                    gmmCircleMember.NewStatus           = MemberJoinStatus.Member_Removed;

                    Task.Factory.StartNew(() => 
                                              {
                                                  TripleBlastRecordJsonMessage(MessageTypes.CircleMembersManage, gmmCircleMember);
                                                  SoMgr.SCU_CircleMembersManage(gmmCircleMember);
                                              }).Wait();

                    // #387 IsRemoved checks need to be immediate here
                    if (SoMgr.BypassProfileKickoutDetection)
                    {
                        // Reset before the check is called directly.
                        SoMgr.BypassProfileKickoutDetection = false;
                        SoMgr.CheckIfLocalDeviceOrMPFIsRemoved(true, false);
                    }

                    ret.UnBlockUI = true;
                    ret.Result    = true;
                }
                catch(Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => mpfID));
                    ret.MessageText = string.Format("Unable to remove circle member: {0}", ex.Message);
                }
                
                return ret;
            }

            /// <summary>
            /// Marks one device ID as removed in the master profile device list and announces it,
            /// blocking until both are done.
            /// </summary>
            public dtoResult RevokeDevice(string deviceProfileID)
            {
                dtoResult ret = new dtoResult();

                try
                {
                    GenericMemberManage gmmCircleMember = new GenericMemberManage();
                    gmmCircleMember.MemberIds           = new List<string>();
                    gmmCircleMember.MemberIds.Add(deviceProfileID);
                    gmmCircleMember.NewStatus           = MemberJoinStatus.Member_Removed;

                    Task.Factory.StartNew(() => 
                                              {
                                                  SoMgr.SCU_MasterProfileDeviceManage(gmmCircleMember);
                                                TripleBlastRecordJsonMessage(MessageTypes.MasterProfileDeviceManage, gmmCircleMember);
                                              }).Wait();

                    ret.UnBlockUI = true;
                    ret.Result    = true;
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => deviceProfileID));
                    ret.MessageText = string.Format("Unable to revoke device: {0}", ex.Message);
                }

                return ret;
            }

            /// <summary>
            /// Raises CircleMemberStatusChanged with Member_Removed for this circle, or logs a
            /// warning when nobody has subscribed.
            /// </summary>
            public void FireRemovedEvent()
            {
                if (CircleMemberStatusChanged != null)
                {
                    log.InfoFormat("{0} firing, current user has been removed", new StackFrame().GetMethod().Name);
                    var evt = new CircleMemberStatusChangedEventArgs { MemberJoinStatus = MemberJoinStatus.Member_Removed, AppID = AppID };
                    CircleMemberStatusChanged(this, evt);
                }
                else
                {
                    log.WarnFormat("{0} could not fire, there was no event handler", new StackFrame().GetMethod().Name);
                }
            }

            /// <summary>
            /// Adds this user's master profile to each listed topic in one dto. It waits for the
            /// settings change and the message, so the membership list is updated before the caller
            /// re-enters a topic.
            /// </summary>
            public dtoResult JoinChannels(string[] channelIDs)
            {
                foreach (string channelIDToJoin in channelIDs)
                {
                    log.Info("Join channel: " + channelIDToJoin);
                }

                dtoResult ret = new dtoResult();
                try
                {
                    TopicMemberManage dto = new TopicMemberManage();
                    dto.Action = MemberManageAction.MEMBER_ADD;
                    dto.TopicIDs = new List<string>();
                    foreach (string channelIDToJoin in channelIDs)
                    {
                        dto.TopicIDs.Add(channelIDToJoin);
                    }
                    dto.MemberMPFIDs = new List<string>();
                    dto.MemberMPFIDs.Add(GetMasterID());

                    Task t = Task.Factory.StartNew(() => 
                        {
                            SoMgr.SCU_ChannelMembersManage(dto, ret); // does an access memlist with false param (always assume we're not peered)
                            TripleBlastRecordJsonMessage(MessageTypes.ChannelMembersManage, dto);
                        });

                    log.Info("Waiting");
                    // Blocks the caller until both the membership change and its announcement are
                    // done.
                    t.Wait(); // trim time, wait for accessMemberShipList txn to complete before reentering channel, which overwrites the MemberList                     
                    log.Info("Done waiting");
                }
                catch (Exception ex)
                {
                    string chanIdsForLog = string.Empty;
                    if (channelIDs != null)
                    {
                        chanIdsForLog = string.Join(",", channelIDs);
                    }
                    EH.StdLogException(log, ex, EH.Kv( () => chanIdsForLog));
                    ret.MessageText = string.Format("Unable to join topics: {0}", ex.Message);
                }

                return ret;
            }

            /// <summary>
            /// Removes every member of the topic except the given master profile ID, compared
            /// case-insensitively, through RemoveChannelMembers.
            /// </summary>
            public dtoResult RemoveAllChannelMembersExcept(string exceptThisMPFID, TopicPublicSettings channel)
            {
                dtoResult ret = new dtoResult();

                try
                {
                    List<string> membersToRemove = new List<string>();
                    foreach (string mpfIDMember in channel.MembersMasterProfileIDs)
                    {
                        if (!mpfIDMember.EqualsInsensitive(exceptThisMPFID)) { membersToRemove.Add(mpfIDMember); }
                    }

                    // When only the kept member was listed, the array is empty and an empty
                    // removal is still sent.
                    ret = RemoveChannelMembers(channel, membersToRemove.ToArray());
                }
                catch(Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => channel));
                    ret.MessageText = string.Format("Unable to remove all members: {0}", ex.Message);
                }

                return ret;
            }

            /// <summary>
            /// Removes the listed master profile IDs from one topic. The settings change fills ret
            /// and the message follows; both are waited for.
            /// </summary>
            public dtoResult RemoveChannelMembers(TopicPublicSettings channel, string[] members)
            {
                dtoResult ret = new dtoResult();

                try
                {
                    TopicMemberManage dto = new TopicMemberManage();
                    dto.Action       = MemberManageAction.MEMBER_REMOVE;
                    dto.TopicIDs     = new List<string>(); 
                    dto.TopicIDs.Add(channel.ID);
                    dto.MemberMPFIDs = new List<string>();
                    foreach (string member in members)
                    {
                        dto.MemberMPFIDs.Add(member);
                    }
                    
                    Task.Factory.StartNew(() => 
                                              {
                                                  SoMgr.SCU_ChannelMembersManage(dto, ret);
                                                TripleBlastRecordJsonMessage(MessageTypes.ChannelMembersManage, dto);
                                              }).Wait();
                }
                catch(Exception ex)
                {
                    string membersLog = string.Empty;
                    if (members != null)
                    {
                        membersLog = string.Join(",", members);
                    }
                    EH.StdLogException(log, ex, EH.Kv( () => channel), EH.Kv( () => membersLog));
                    ret.MessageText = string.Format("Unable to remove members: {0}", ex.Message);
                }

                return ret;
            }

            /// <summary>
            /// Mirror of RemoveChannelMembers with MEMBER_ADD.
            /// </summary>
            public dtoResult AddTopicMembers(TopicPublicSettings channel, string[] members)
            {
                dtoResult ret = new dtoResult();

                try
                {
                    TopicMemberManage dto = new TopicMemberManage();
                    dto.Action       = MemberManageAction.MEMBER_ADD;
                    dto.TopicIDs     = new List<string>();
                    dto.TopicIDs.Add(channel.ID);
                    dto.MemberMPFIDs = new List<string>();
                    foreach (string member in members)
                    {
                        dto.MemberMPFIDs.Add(member);
                    }
                    
                    Task.Factory.StartNew(() => 
                                              {
                                                  SoMgr.SCU_ChannelMembersManage(dto, ret);
                                                TripleBlastRecordJsonMessage(MessageTypes.ChannelMembersManage, dto);
                                              }).Wait();
                }
                catch(Exception ex)
                {
                    string membersLog = string.Empty;
                    if (members != null)
                    {
                        membersLog = string.Join(",", members);
                    }
                    EH.StdLogException(log, ex, EH.Kv( () => channel), EH.Kv( () => membersLog));
                    ret.MessageText = string.Format("Unable to add members: {0}", ex.Message);
                }

                return ret;
            }
            #endregion

            #region Channel Information

            /// <summary>
            /// Returns the topic saved as last selected for this circle, else the first normal or
            /// direct-message topic, else null with a warning.
            /// </summary>
            public TopicMergedSettings GetLastSelectedTopic()
            {
                TopicMergedSettings selectedTms = null;

                try
                {
                    var normalAndDirectChannels = GetNormalAndDirectMessageChannels();

                    // Get the channel that was previously saved as selected
                    string lastChan             = string.Empty;
                    // With no saved entry, lastChan becomes null and the fallback below picks the
                    // first topic.
                    FendaDorConfig.Settings.LastSelectedTopic.TryGetValue(AppID, out lastChan);
                    selectedTms                 = normalAndDirectChannels.Where(qry => qry.PublicSettings.ID == lastChan).FirstOrDefault();
                    
                    // Otherwise get the first channel in the circle
                    if (selectedTms == null)
                    {
                        selectedTms = normalAndDirectChannels.Select(qry => qry).FirstOrDefault();
                    }
                                                           
                    // We never intend to get here
                    if (selectedTms == null)
                    {
                        log.WarnFormat ("Could get last selected channel!. Expected at least one - {0}", ToString());
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }

                return selectedTms;
            }

            /// <summary>
            /// Counts the topics the user can see: every public topic, plus non-public ones
            /// (IsPublicTopic false or unset) that list this user's master profile. Example: 3
            /// public, 2 private with the user and 1 private without gives 5.
            /// </summary>
            public int GetTotalTopicCountForUser()
            {
                int cntChannel = 0;

                try
                {
                    var chanList = GetPublicPrivateChannelsMemberOrNot();

                    foreach (var cp in chanList)
                    {
                        // An unset IsPublicTopic falls through to the membership test, the same as
                        // false.
                        if (cp.PublicSettings.IsPublicTopic.HasValue)
                            if (cp.PublicSettings.IsPublicTopic.Value)
                            {
                                cntChannel++;
                                continue;
                            }

                        if (cp.PublicSettings.MembersMasterProfileIDs.Contains(GetMasterID()))
                        {
                            cntChannel++;
                        }
                    }

                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }

                return cntChannel;
            }

            /// <summary>
            /// Builds UI entries for public topics and topics the user belongs to, each with member
            /// count and joined flag. Unlike most methods here, it rethrows after logging.
            /// </summary>
            public List<PaUiTopicInfo> GetChannelsList()
            {
                var plist = new List<PaUiTopicInfo>();

                try
                {
                    // Builds the channel list from all public channels and the private channels the user is a member of

                    var myMasterProfileID = GetMasterID();
                    var channels            = GetPublicPrivateChannelsMemberOrNot();

                    #region Normal Channels

                    foreach (TopicMergedSettings tms in channels)
                    {
                        var ilist = new PaUiTopicInfo();
                        TopicForJS uiInfo = new TopicForJS(tms, this);

                        if (tms.PublicSettings.IsPublicTopic.HasValue && tms.PublicSettings.IsPublicTopic.Value)
                        {
                            ilist.TopicForJSInfo = uiInfo;
                        }
                        else if (tms.PublicSettings.MembersMasterProfileIDs.Contains(myMasterProfileID))
                        {
                            ilist.TopicForJSInfo = uiInfo;
                        }
                        else
                        {
                            continue;
                        }

                        // For the default channel this counts all joined circle members, as
                        // GetMemberMasterProfileIDs returns.
                        ilist.totalMembers = GetChannelMemberCount(uiInfo.TopicID);
                        // A public topic can appear with isJoined false when the user is not a
                        // member.
                        ilist.isJoined = tms.PublicSettings.MembersMasterProfileIDs.Contains(myMasterProfileID);

                        plist.Add(ilist);
                    }
                    #endregion

                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                    throw;
                }

                return plist;
            }

            /// Return a list of topics the user has joined, for use in connecting msgCache to new files When file arrives
            public List<TopicMergedSettings> GetTopicsUserIsJoinedTo()
            {
                // Default-channel topics are always included, others when the user's master
                // profile is a member.
                List<TopicMergedSettings> outList = new List<TopicMergedSettings>();

                string mpfID     = GetMasterID();
                var    normChans = GetPublicPrivateChannelsMemberOrNot();

                foreach (TopicMergedSettings tMerged in normChans)
                {
                    bool isinc = false;

                    // Reads .Value directly, so IsDefaultChannel must be set on every normal
                    // topic.
                    if (tMerged.PublicSettings.IsDefaultChannel.Value)
                    {
                        isinc = true;
                    }

                    if (!isinc && tMerged.PublicSettings.MembersMasterProfileIDs.Contains(mpfID))
                    {
                        isinc = true;
                    }

                    if (isinc)
                    {
                        outList.Add(tMerged);
                    }
                }

                return outList;
            }
 
 
            /// <summary>
            /// Counts the comments on a file. Threads are distinct Context values, and earliest and
            /// latest times come from the first and last comments. New comments come from the
            /// unread helper over those threads. Outputs start at zero or DateTime.MinValue and
            /// keep those values on error.
            /// </summary>
            public void GetCommentCount(FileRecord fileRec, out int nCommentsNew, out int nCommentsTotal, out DateTime earliestComment, out DateTime latestComment, out int noOfThreads,
                List<MessageWithUserID> lDocComments = null)
            {
                nCommentsNew        = 0;
                nCommentsTotal      = 0;
                earliestComment     = DateTime.MinValue;
                latestComment       = DateTime.MinValue;
                noOfThreads         = 0;

                try
                {
                    List<MessageWithUserID>     orderedComments;
                    // Without a supplied list, comment messages are loaded for this file's topic
                    // and FMAP ID and sorted by time.
                    if (lDocComments == null)
                    {
                        var ElapsedGetCommentCount = new ElapsedTimer(EH.MethodName ("GetCommentCount"));
                        orderedComments  = GetMessagesWithUserIdForObjectContext(fileRec.TopicID, MessageWithUserID.DocCommentMessageTypes, ElapsedGetCommentCount, fileRec.FmapID, string.Empty, null).OrderBy(x => x.MsgTime).ToList();
                    }
                    else
                    {
                        // A supplied list is used as given, without sorting, so its first and last
                        // entries decide earliest and latest.
                        orderedComments = lDocComments; // for android
                    }

                    // Example: contexts a, a and b give two threads.
                    var commentThreads  = orderedComments.Select(qry =>  qry.Context).Distinct().ToList();

                    noOfThreads         = commentThreads.Count;

                    if (orderedComments.Count > 0)
                    {
                        earliestComment = orderedComments[0].MsgTime;
                        latestComment   = orderedComments.Last().MsgTime;
                    }

                    // If m_unread is still null this throws. The catch then leaves nCommentsNew
                    // and nCommentsTotal at zero, while threads and times are already set.
                    UnreadCount uc    = m_unread.GetUnreadCountForDocumentComments(commentThreads);
                    nCommentsNew      = uc.MessagesUnread;

                    nCommentsTotal    = orderedComments.Count;

                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => fileRec.FmapID));
                }
            }

            public List<TopicMergedSettings> GetDirectMessageChannels()
            {
                return SoMgr.GetTopicsForTopicType(TopicType.DirectMessageTopic);
            }

            public List<TopicMergedSettings> GetPublicPrivateChannelsMemberOrNot()
            {
                return SoMgr.GetTopicsForTopicType(TopicType.NormalTopic);
            }

            /// <summary>
            /// Creates the topic's folder. Errors are logged.
            /// </summary>
            public void EnsureChannelFolder(TopicPublicSettings cs)
            {
                try
                {
                    Paths.EnsureFolderExists(GetChannelOrCircleFolder(cs.ID));
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => cs.ID));
                }
            }

            // Will also contain any DM channel that user is a member of
            public List<TopicMergedSettings> GetNormalAndDirectMessageChannels()
            {
                return SoMgr.GetTopicsForTopicType(TopicType.NormalAndDirectMessageTopic);
            }

            public List<FileRecord> GetDisplayFileRecordsForChannel(string chanID)
            {
                return FileMapManager.GetAllDisplayFiles(chanID);
            }

            // Use either empty string or a real channelID for chanID argument to get Channel folder or Circle folder
            public string GetChannelOrCircleFolder(string chanID)
            {
                return PaConverters.GetTopicOrCircleFolder(this, chanID);
            }

            public string GetPublicCircleTempFolder()
            {
                return GetPublicCircleTempFolder(m_appFolder);
            }

            /// <summary>
            /// Returns {appFolder}/temp, creating it if needed. If that fails, the user's local
            /// application data folder is returned instead.
            /// </summary>
            public static string GetPublicCircleTempFolder(string appFolder)
            {
                string outPath = string.Empty;

                try
                {
                    outPath     = Path.Combine(appFolder, "temp");
                    Paths.EnsureFolderExists(outPath);
                }
                catch (Exception ex)
                {
                    // just in case
                    outPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    EH.StdLogException(log, ex);
                }

                return outPath;
            }

            /// <summary>
            /// Encrypts the file into a temporary file with the topic key and hashes the result
            /// with GetAzureMD5. Returns an empty string when encryption fails or anything throws.
            /// </summary>
            public string GetAzureMD5ForEncryptedFormOf(string fullPath, TopicMergedSettings channel)
            {
                // Note that encrypted content is not deterministic when encrypted
                // We need to have an override to always encrypt into the same file path
                // as a way to solve this issue when necessary, for example when FMM might
                // read the file twice during the course of syncing the same file.

                string md5 = string.Empty;
                try
                {
                    using (var tempWriteBackFile = new CircleTempfile(this)) // will delete itself, will not be part of fmap, as it is in prohibited sub folder.
                    {
                        if (FendaDorEncryption.EncryptAESFileToFileEasyOnMemory(this, channel.ID, fullPath, tempWriteBackFile.FilePath))
                        {
                            md5 = HashCrc32.GetAzureMD5(tempWriteBackFile.FilePath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => fullPath));
                }

                return md5;
            }

            /// <summary>
            /// Writes the bytes to one temp file and passes its path to the path overload, which
            /// encrypts into a second temp file.
            /// </summary>
            public string GetAzureMD5ForEncryptedFormOf(byte[] bytes, TopicMergedSettings channel)
            {
                string md5 = string.Empty;

                using (var tempWriteBackFile = new CircleTempfile(this)) // will delete itself, will not be part of fmap, as it is in prohibited sub folder.
                {
                    File.WriteAllBytes(tempWriteBackFile.FilePath, bytes);
                    md5 = GetAzureMD5ForEncryptedFormOf(tempWriteBackFile.FilePath, channel);
                }

                return md5;
            }

            /// <summary>
            /// These client settings are shared by all circles, so each change and Save happen
            /// under the settings mutex, the same mutex start-up uses for its flags.
            /// </summary>
            public void SaveSelectedChannel(string channelID)
            {
                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                {
                    FendaDorConfig.Settings.LastSelectedTopic[AppID] = channelID;

                    FendaDorConfig.Settings.Save();
                }
            }

            public void SaveUnsentText(string saveKey, string text)
            {
                // A null or empty key is ignored. Saving again under the same key replaces the
                // earlier text.
                if (!saveKey.IsNullEmpty())
                {
                    using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                    {
                        FendaDorConfig.Settings.InProgressText[saveKey] = text;
                        FendaDorConfig.Settings.Save();
                    }
                }
            }

            public void SaveLastSortCircles(string lastSortCircles)
            {
                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                {
                    FendaDorConfig.Settings.LastSortCircles = lastSortCircles;
                    FendaDorConfig.Settings.Save();
                }
            }

            public void SaveLastSortFiles(string lastSortFiles)
            {
                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                {
                    FendaDorConfig.Settings.LastSortFiles = lastSortFiles;
                    FendaDorConfig.Settings.Save();
                }
            }
          
            /// <summary>
            /// Zero when the topic cannot be found, because the lookup then returns an empty list.
            /// </summary>
            public int GetChannelMemberCount(string channelID)
            {
                return GetChannelMembersMasterProfileIDs(channelID).Count;
            }

            /// <summary>
            /// Returns an empty list when the topic is unknown or the lookup throws.
            /// </summary>
            public List<string> GetChannelMembersMasterProfileIDs(string channelID)
            {
                try
                {
                    TopicMergedSettings tms = this.GetMergedTopicByID(channelID);
                    if (tms != null)
                    {
                        return GetMemberMasterProfileIDs(tms.PublicSettings);
                    }
                    else
                    {
                        EH.StdLog("Could not get TopicMergedSettings, investigate", log, 70000, null, true,  null, EH.Kv( () => AppID), EH.Kv( () => channelID));
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => channelID));
                }

                return new List<string>();
            }
           
            public List<string> GetActiveCircleMembersMasterProfileIDs()
            {
                // Distinct keeps each master profile ID once.
                return SoMgr.GetJoinedMembers().Select(qry => qry.MasterProfileID).ToList().Distinct().ToList();
           }

            /// <summary>
            /// For the default channel, membership is implicit: everyone who has joined the circle.
            /// Other topics use their stored member list.
            /// </summary>
            public List<string> GetMemberMasterProfileIDs(TopicPublicSettings settings)
            {
                List<string> outList = new List<string>();

                // IsDefaultChannel must have a value, since .Value throws otherwise.
                if (settings.IsDefaultChannel.Value)
                {
                    outList = GetActiveCircleMembersMasterProfileIDs();
                }
                else
                {
                    outList = settings.MembersMasterProfileIDs;
                }
                return outList;
            }

            public TopicPrivateSettings GetPrivateChannelSettingsByID(string channelID)
            {
                TopicPrivateSettings retChán = null;

                try
                { 
                    // The container is read under its named mutex. Null is returned when the topic
                    // ID is not a key.
                    using (new PaMutex(SharedSettingManager.ChannelSettingsContainerMutexName(AppID), PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                    {
                        if (SoMgr.ChannelSettingsContainer.ContainsKey(channelID))
                        {
                            retChán = SoMgr.ChannelSettingsContainer[channelID].PrivateSettings;
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => channelID));
                }

                return retChán;
            }

            /// <summary>
            /// Looks the topic up among normal and direct-message topics, ignoring case. An empty
            /// ID, an unknown ID and duplicate matches all give null; SingleOrDefault throws on
            /// duplicates and the catch logs it.
            /// </summary>
            public TopicMergedSettings GetMergedTopicByID(string channelID)
            {
                TopicMergedSettings retChan = null;

                try
                {
                    if (string.IsNullOrEmpty(channelID))
                    {
                        EH.StdLog("Passed empty parameter for channelID", log, 60000, null, false, null, EH.Kv( () => channelID), Environment.StackTrace);
                    }
                    else
                    {
                        retChan = GetNormalAndDirectMessageChannels().Where(qry => qry.PublicSettings.ID.EqualsInsensitive(channelID)).SingleOrDefault();
                        
                        if (retChan == null)
                        {
                            EH.StdLog("Could not load channel", log, 60000,  null, false, null, EH.Kv( () => channelID), Environment.StackTrace);
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => channelID));
                }

                return retChan;
            }


            /// <summary>
            /// Deletes a topic by sending a blank public settings object holding only IsDeleted and
            /// the ID, then announcing it. Waits for both.
            /// </summary>
            public dtoResult DeleteTopic(TopicMergedSettings chanSettings)
            {
                dtoResult ret = new dtoResult();
                ret.UnBlockUI = true;
                try
                {
                    TopicPublicSettings    s           = TopicPublicSettings.GetBlank();
                    s.IsDeleted                        = true;
                    s.ID                               = chanSettings.ID;

                    Task.Factory.StartNew(() => 
                                              {
                                                SoMgr.SCU_ChannelAddUpdatePublicSettings(s);
                                                TripleBlastRecordJsonMessage(MessageTypes.ChannelAddUpdate, s);
                                              }).Wait();

                    ret.Result = true;
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => chanSettings.ID));
                    ret.MessageText = string.Format ("Unable to delete channel  {0}\r\n\r\n{1}", chanSettings.ID, ex.Message);
                }

                return ret;
            }

            /// <summary>
            /// Marks a file deleted in shared file details and tells peers, but only when
            /// FileMapManager.CanEdit allows it. A locked file gives a message naming the user
            /// holding the lock. When no record exists for the FMAP ID nothing is done and Result
            /// stays false.
            /// </summary>
            public dtoResult DeleteChannelFile(TopicMergedSettings chanSettings, string fmapID)
            {
                dtoResult ret = new dtoResult();
                ret.UnBlockUI = true;
                try
                {
                    Task.Factory.StartNew(() => 
                                              {
                                                  SharedFileDetails sfd           = new SharedFileDetails();
                                                  FileRecord c = GetGlobalFileRecordFromFMAP(fmapID);
                                                  if (c != null)
                                                  {
                                                      bool canEdit = FileMapManager.CanEdit(c);
                                                     if (canEdit)
                                                      {
                                                          // Keyed by the base revision ID, as the other file
                                                          // metadata updates in this class are.
                                                          sfd.FmapBaseRevisionID = c.GetBaseRevisionID();
                                                          sfd.Deleted = true;

                                                          SoMgr.SCU_AddUpdateSharedFileDetails(chanSettings.PublicSettings.ID, sfd);

                                                          // Send a message to update UI for other nodes
                                                          string fileDetailsJson = FileDetailsForMessage.FileDetailsJson(c);
                                                          // The message carries the file details JSON, with
                                                          // the FMAP ID as object path.
                                                          SaveMessageSendEncrypted(MessageTypes.FileDelete, MessageSubTypes.APresentationIsNotNeeded, string.Empty,
                                                                chanSettings.PublicSettings.ID, string.Empty, c.FmapID, string.Empty, fileDetailsJson);

                                                          ret.Result = true;
                                                      }
                                                      else
                                                      {
                                                          ret.Result = false;
                                                          ret.MessageText = string.Format("Unable to delete file '{0}' because user '{1}' has locked the file for editing.",
                                                                 c.FileName, FileMapManager.GetLockedByUsername(c));
                                                      }
                                                  }
                                              }).Wait();
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => fmapID));
                    ret.MessageText = string.Format ("Unable to delete file  {0}\r\n\r\n{1}", Path.GetFileName(fmapID), ex.Message);
                }

                return ret;
            }

            /// <summary>Fires settings update event locally.</summary>
            internal void OnSettingsUpdated(string settingsFileFullPath)
            {
                // The event is raised inside its own try block, so a failing subscriber cannot
                // stop the checks below.
                if (SettingsUpdated != null)
                {
                    try
                    {
                        log.InfoFormat ("{0} circle {1} file {2}",  new StackFrame().GetMethod().Name, AppID, settingsFileFullPath);
                        SettingsUpdatedEventArgs s = new SettingsUpdatedEventArgs{ AppID = AppID, SettingsFilePath = settingsFileFullPath};
                        SettingsUpdated (this, s);
                    }
                    catch (Exception ex)
                    {
                        EH.StdLogException(log, ex);
                    }
                }

                // After subscribers, this runs membership checks, then key files, then key
                // distribution.
                OnSettingsUpdateCheckMembershipValidity(settingsFileFullPath);
                ProcessDeletedChannels();

                // Ensure these critical pieces of config information that all PA clients depend on, before 'SS_ChannelDevice' is loaded
                EnsureChannelAESFiles();
                // Runs after EnsureChannelAESFiles because it reads the topic.aes files that call
                // may just have written.
                EnsureChannelAESKeyForAllMembers();
            }

            /// <summary>
            /// Picks the removal check from the changed file's path. Shared circle settings run
            /// CheckIfLocalDeviceOrMPFIsRemoved(true, false), and this user's own master profile
            /// file runs it with (false, true). Any other file runs nothing.
            /// </summary>
            internal void OnSettingsUpdateCheckMembershipValidity(string settingsFileFullPath)
            {
                try
                {
                    if (settingsFileFullPath.ContainsInsensitive(PaConstants.Cloud.SHARED_CIRCLE_SETTING_COMPONENT)) 
                    { 
                        SoMgr.CheckIfLocalDeviceOrMPFIsRemoved(true, false); 
                    }
                    else if (MasterProfileSettings.GetMasterProfileFileName(MPFID).EqualsInsensitive(Path.GetFileName(settingsFileFullPath))) 
                    { 
                        SoMgr.CheckIfLocalDeviceOrMPFIsRemoved(false, true); 
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv(() => settingsFileFullPath));
                }
            }

            private void ProcessDeletedChannels()
            {
            }

            public AppSettings GetSettings()
            {
                return Settings;
            }

            /// <summary>
            /// Static: deletes the circle folder, the circle's search index entries and its client
            /// settings, in that order. An error is logged and stops the remaining steps.
            /// </summary>
            public static void DeleteLocalCircleDataOnCircleLeave(string appID)
            {
                try
                {
                    log.InfoFormat ("IMPORTANT!! {0} deleting circle {1}", new StackFrame().GetMethod().Name, appID);

                    // Remove lucene search connections
                    Paths.SafeDeleteFolder(FendaDorConfig.FendaDorFolder(appID), true);
                    PaSearchGlobal.Instance.LuceneIndex.ClearInfoForCircle(appID);
                    FendaDorConfig.DeleteCircleRelatedSettings(appID);
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv(() => appID));
                }

            }

            public UserProfileCustomSchema GetCustomSchema()
            {
                return SoMgr.GetCircleUserProfileCustomSchema();
            }

            /// <summary>
            /// Parses the schema text. Only a parsed schema is saved to shared settings, and the
            /// success text replaces the result message only when that save worked.
            /// </summary>
            public dtoResult SetCustomSchema(string schemaDef)
            {
                dtoResult res = new dtoResult();

                try
                {
                    res = UserProfileCustomSchema.ParseFromInternalFormat(schemaDef);
                    if (res.Result)
                    {
                        UserProfileCustomSchema s = (UserProfileCustomSchema) res.ObjectData1;
                        res = SoMgr.SCU_CircleSetUserProfileCustomSchema(s);
                        if (res.Result)
                        {
                            res.MessageText = "The custom properties were saved.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogExceptionSetErrorMessage(log, res, ex, "Unable to save custom properties: {0}", ex.Message); 
                    EH.StdLogException(log, ex, EH.Kv( () => schemaDef));
                }

                return res;
            }

            /// <summary>
            /// Copies a user data file into this circle's folder as {DeviceProfileID}{extension};
            /// User.pub becomes {deviceId}.pub, the pattern EnsureTopicKeyForMPF looks for. An
            /// existing copy is never overwritten. The copy is recorded in the file map when just
            /// made or when no circle-level record has that name.
            /// </summary>
            internal void ReplicateUserFile(string userFileToReplicate)
            {
                try
                {
                    // The mutex is named after the file. When it is not obtained within the short
                    // wait, the method only warns and goes on.
                    using (PaMutex pMutex = new PaMutex( userFileToReplicate, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                    {
                        if (!pMutex.OwnsMutex)
                        {
                            log.WarnFormat("Failed to get mutex for =>{0}<=.  Attempting to access it anyway.", pMutex);
                        }

                        string sourceFile = FendaDorConfig.DataFile(userFileToReplicate);
                        string toFile = FendaDorConfig.DeviceProfileID + Path.GetExtension(userFileToReplicate);

                        string outFile = Path.Combine(m_appFolder, toFile);

                        // Assumes that the file is done updating.
                        bool doRecord = false;
                        // Only a missing target is copied, so later changes to the source are not
                        // carried over here.
                        if (!File.Exists(outFile))
                        {
                            if (!Paths.SafeCopy(sourceFile, outFile, true))
                            {
                                log.WarnFormat("Failed to replicate {0} to {1}", sourceFile, outFile);
                            }
                            else
                            {
                                log.InfoFormat("Replicated {0} to {1}", sourceFile, outFile);
                                doRecord = true;
                            }
                        }

                        // A circle-level record has an empty topic ID. File names are compared
                        // lower-cased.
                        FileRecord c = FileMapManager.GlobalFileRecordList.Values.Where(qry => qry.TopicID == string.Empty && qry.FileName.ToLower() == toFile.ToLower()).FirstOrDefault();
                        if (c == null)
                        {
                            log.InfoFormat ("{0} recording FMAP entry for replicated user file {1}", new StackFrame().GetMethod().Name, toFile);
                            doRecord = true;
                        }

                        if (doRecord)
                        {
                            // We always need an FMAP entry, and we always need to make it encrypted.
                            // We don't want these automatically removed because then we'd have to replicate it every time.
                            bool userCircleAttachment = userFileToReplicate != "User.pub";
                            
                            // userCircleAttachment is false only for User.pub; every other
                            // replicated file is recorded as a user attachment.
                            FileMapManager.RecordPrivateFile(string.Empty, outFile, false, false, false, false, userCircleAttachment);
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }
            }

            public FileRecord GetGlobalFileRecordFromFMAP(string fmapID)
            {
                return FileMapManager.GetCopyOfGlobalFileRecordFromFMAP(fmapID);
            }

            /// <summary>
            /// Asks the file map manager for a sync soon and, on a task, processes pending
            /// verification requests too.
            /// </summary>
            public void DoFileSyncSoon()
            {
                FileMapManager.DoFileSyncSoon(string.Empty);
                
                Task.Factory.StartNew(() => 
                                              {
                                                  // put here because this might be called after accepting devices offline
                                                  ProcessAnyVerificationRequests();
                                              });
            }

            public string RecordPrivateFile (string channelID, string fullPath, bool showInDocuments, bool userCircleAttachment, bool revisionable, bool localStoreAsCloudName)
            {
                return FileMapManager.RecordPrivateFile(channelID, fullPath, showInDocuments, userCircleAttachment, revisionable, localStoreAsCloudName, false);
            }

            /// <summary>
            /// Static route for code that knows only the circle ID. Logs an error when no host with
            /// that ID is loaded.
            /// </summary>
            internal static void RecordPrivateFileForCircleID(string circleID, string channelID, string fullPath, bool showInDocuments, bool userCircleAttachment, bool revisionable, bool localStoreAsCloudName)
            {
                FendaDorHost host = ClientShared.Instance.GetFendadorHostByID(circleID);
                if (host != null)
                {
                    host.RecordPrivateFile(channelID, fullPath, showInDocuments, userCircleAttachment, revisionable, localStoreAsCloudName);
                }
                else 
                {
                    log.ErrorFormat ("{0} cannot proceed, appHost not found for {1}    {2}",new StackFrame().GetMethod().Name, circleID, fullPath);
                }
            }

            /// <summary>
            /// Returns joined circle members whose master profile ID is not in the topic's member
            /// list. For the default channel this is always empty, because its members are all
            /// joined members.
            /// </summary>
            public List<MasterProfileSettings> GetPeersNotInChannel(TopicPublicSettings channel)
            {
                List<MasterProfileSettings> peerList = new List<MasterProfileSettings>();

                try
                {
                    List<MasterProfileSettings> circlePeers = this.SoMgr.GetJoinedMembers();
                    List<string> channelPeers = GetMemberMasterProfileIDs(channel);

                    log.InfoFormat ("{0} circlePeers.Count {1} channelPeers.Count {2}",new StackFrame().GetMethod().Name, circlePeers.Count, channelPeers.Count );

                    peerList = circlePeers.Where(qry => !channelPeers.Contains(qry.MasterProfileID)).ToList();
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => channel));
                }

                return peerList;
            }


            /// <summary>
            /// Returns true when PushObject did not throw; what happens to the object afterwards is
            /// up to the pusher.
            /// </summary>
            public bool PostObject(string messageName, object obj)
            {
                bool ret =false;
 
                try
                {
                    m_msgPusher.PushObject(messageName, obj);
                    ret = true;
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => messageName));
                }

                return ret;
            }

            /// <summary>
            /// Only builds a path with a random lower-case GUID name in the temp folder; the file
            /// is not created.
            /// </summary>
            public string GetCircleInternalTempFileName()
            {
                return Path.Combine(GetPublicCircleTempFolder(), Guid.NewGuid().ToString().ToLower());
            }

            public static string GetCircleInternalTempFileName(string appFolder)
            {
                return Path.Combine(GetPublicCircleTempFolder(appFolder), Guid.NewGuid().ToString().ToLower());
            }


            /// <summary>
            /// Routes a downloaded file. The settings file is loaded and handled first and ends the
            /// routing. Other files need their topic's AES key file on disk and are dispatched by
            /// PaFileType to the peer cache, message store, notification hub or file map manager.
            /// Anything else fires FileUpdated.
            /// </summary>
            internal void FireEvents(string fileDownloadedFullPath, string fmapID)
            {
                // Used only in the log line: the record's name, [not-found] when no record
                // matches, or empty when no FMAP ID was given.
                string fileName = "[not-found]";
                if (fmapID.NotNullEmpty())
                {
                    var frec = FileMapManager.GetCopyOfGlobalFileRecordFromFMAP(fmapID);
                    if (frec != null)
                    {
                        fileName = frec.FileName;
                    }
                }
                else
                {
                    fileName = string.Empty;
                }

                log.InfoFormat ("{0} file downloaded {1} - {2} firing events (sync) pathFromPaRoot {3} fmapID:{4}",
                    new StackFrame().GetMethod().Name, fileName, Path.GetFileName(fileDownloadedFullPath), fileDownloadedFullPath.RelativeToPaRoot(), fmapID);

                // A name containing this fixed marker is handled as the circle's shared settings.
                // The merged-topic cache is cleared before the reload so lookups rebuild from the
                // new file.
                if (Path.GetFileName(fileDownloadedFullPath).ContainsInsensitive("SYS.8888bead-1234-5678-9101-5e52e85bdc7d.SETG"))
                {
                    TopicMergedSettings.ClearTopicMergedSettingsCache();
                    SoMgr.LoadSettingsFromDisk(fileDownloadedFullPath);
                    OnSettingsUpdated(fileDownloadedFullPath);

                    // Passed to the file map manager later, once it reports ready.
                    FireSharedSettingsWhenSafe(fileDownloadedFullPath);

                    return; // don't preceed past this point
                }

                // This check needs to be here, because we process div7 msgs, which might be for an unknown channel
                // when we partially download shared settings. Then many things get fired that shouldn't be.

                string topicID = PaConverters.GetTopicIDFromFullPathUsingTopicsSubfolderName (fileDownloadedFullPath);
                // Files from a topic whose key file is not on disk yet are dropped here with a
                // warning.
                string aesFile = FendaDorEncryption.GetAESFileByTopicID(this, topicID);
                if (!File.Exists(aesFile))
                {
                    log.WarnFormat ("{0} AES file not found ==> {1}",  new StackFrame().GetMethod().Name, aesFile);
                    return;
                }

                switch (PaFileTypeUtil.GetPaFileType(fileDownloadedFullPath))
                {
                    case PaFileType.MasterProfile:
                    {
                        PeerCache.ProfileFileArrived(fileDownloadedFullPath);
                        // Note this fires an event
                        break;
                    }

                    case PaFileType.Pvm:
                    {
                        PeerCache.PrivateMessageFileArrived(fileDownloadedFullPath);
                        // Private message files go to both the peer cache and the SQL store.
                        PaSql.PrivateMessageFileArrived (fileDownloadedFullPath);
                        // Fires an event
                        break;
                    }
                    
                    case PaFileType.MpfNotifDismissals:
                    {
                        NotificationHub.LoadOnDiskNTF();
                        // no firing as of just now
                        break;
                    }
                    
                    case PaFileType.SysFmap:
                    {
                        FileMapManager.SysFmapArrived(fileDownloadedFullPath);
                        // no firing as of just now
                        break;
                    }
                
                    case PaFileType.Other: //Generic fie
                    default:
                    {
                        FireGenericFileUpdated(fileDownloadedFullPath, fmapID);
                        break;
                    }
                }
            }

            /// <summary>
            /// Waits on a task for FileMapManager.IsReady, checking every 2 s for up to 12 sleeps
            /// (about 24 s) or until SleepSafe is interrupted. It then calls
            /// SysSharedSettingsArrived either way.
            /// </summary>
            private void FireSharedSettingsWhenSafe(string fileDownloadedFullPath)
            {
                Task.Factory.StartNew(() =>
                {
                    int i = 0;
                    while (true)
                    {
                        if (FileMapManager != null && FileMapManager.IsReady) { break; }

                        log.InfoFormat("{0} waiting for FMM...", new StackFrame().GetMethod().Name);
                        if (!ClientShared.SleepSafe(2000)) break;
                        // i is tested after each sleep: values 0 through 10 continue and 11
                        // breaks, giving 12 sleeps at most.
                        if (i++ > 10) break;
                    }

                    FileMapManager.SysSharedSettingsArrived(fileDownloadedFullPath);

                });
            }

            /// <summary>
            /// Raises FileUpdated only when someone has subscribed, an FMAP ID is given and its
            /// record exists. A missing record is logged.
            /// </summary>
            private void FireGenericFileUpdated(string fileDownloadedFullPath, string fmapID)
            {
                try
                {
                    if (FileUpdated != null)
                    {
                        if (fmapID.NotNullEmpty()) // doesn't have to be empty, can be null as well
                        {
                            FileRecord frec = GetGlobalFileRecordFromFMAP(fmapID);
                            if (frec != null)
                            {
                                FileUpdatedEventArgs f = new FileUpdatedEventArgs { AppID = AppID };
                                FileUpdated(this, f);
                            }
                            else
                            {
                                log.WarnFormat ("#883 no FileRecord in FileUpdated for FMAPID {0}", fmapID);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => fileDownloadedFullPath), EH.Kv( () => fmapID));
                }
            }

            /// <summary>
            /// Handles one message. Removal detection runs first and always; everything else waits
            /// until the first private-message sync has completed. Then come the missing-key
            /// handler, the settings, file map, peer cache and notification managers, and finally
            /// OnNewMessage.
            /// </summary>
            public void BackendProcessNewMessage(MessageWithUserID msg)
            {
                try
                {
                    // Placed before the sync check so a removal is noticed even while other
                    // messages are still being dropped.
                    SoMgr.CheckForRemovedJustNow(msg);

                    if (!GetHasCompletedPvmSyncEver(false))
                    {
                        return;
                    }

                    HandleAESKeyNotFoundMsg(msg);

                    SoMgr.HandleIncomingMessage(msg);
                    FileMapManager.HandleIncomingMessage(msg);
                    PeerCache.HandleIncomingMessage(msg);

                    NotificationHub.HandleIncomingMessage(msg);

                    // Note this fires BEFORE the topics are actually loaded
                    OnNewMessage?.Invoke(this, new NewMessageEventArgs { Message = msg});
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }
            }

            /// <summary>
            /// Handles a batch. Removal detection runs for each message, then nothing more until
            /// the first private-message sync. After that, edits and deletes are folded into their
            /// targets within the batch, OnNewMessages is raised with the result, and each
            /// remaining message goes through the managers.
            /// </summary>
            public void BackendProcessNewMessages(List<MessageWithUserID> lmsg)
            {
                try
                {
                    // An empty batch returns before anything else, including the removal checks.
                    if(lmsg.Count == 0) // Added as a safety
                    {
                        return;
                    }

                    // hack code for the cases where ConfigMessage arrives after ConfigMsg relating to a new MPF
                    foreach (MessageWithUserID msg in lmsg)
                    {
                        SoMgr.CheckForRemovedJustNow(msg);
                    }
                    
                    // This must be checked here because we might have got a missed msg update for what is ostensibly 'change member status to removed' msg, and much
                    // else depends on profile config getting loaded...
                    // This member meets the criteria that it must not be receiving normal app event dependant processes
                    if (!GetHasCompletedPvmSyncEver(false))
                    {
                        log.InfoFormat ("{0} caller sent a batch o' {1} msgs, but we're not up yet",  new StackFrame().GetMethod().Name, lmsg.Count);
                        return;
                    }

                    //
                    // Coordinate updated and deleted markup messages with the messages they refer to
                    //
                    log.InfoFormat ("{0} called with {1} msgs",  new StackFrame().GetMethod().Name, lmsg.Count);
                    var updatedMsgs = new List<MessageWithUserID>();
                    var deletedMsgs = new List<MessageWithUserID>();
                    // Sorted by time, so when one message is edited twice the later edit is
                    // applied last. Only chat messages are collected as edits or deletes.
                    foreach (var msg in lmsg.OrderBy(arg => arg.MsgTime))
                    {
                        if (msg.IsChatMsg())
                        {
                            if (msg.MsgType == (int)MessageTypes.MessageDeleted)
                            {
                                deletedMsgs.Add(msg);
                            }
                            if (msg.MsgType == (int)MessageTypes.MessageMarkupTextEdited)
                            {
                                updatedMsgs.Add(msg);
                            }
                        }
                    }

                    // If the edited message, whose ID is the edit's Context, is in the batch, its
                    // text is replaced and the edit removed; otherwise the edit stays. Example:
                    // [M1, E(Context=M1, text=x)] becomes [M1 with text x].
                    foreach (var msg in updatedMsgs)
                    {
                        MessageWithUserID found = lmsg.Find(qry => qry.MsgID.EqualsInsensitive(msg.Context));
                        if (found != null)
                        {
                            found.MarkupText = msg.MarkupText;
                            lmsg.Remove(msg);
                        }
                    }

                    // When the target was in the batch, both the target and the delete message are
                    // removed; otherwise the delete stays. Example: [M1, D(Context=M1)] becomes an
                    // empty list.
                    foreach (var msg in deletedMsgs)
                    {
                        if (lmsg.RemoveAll(qry => qry.MsgID.EqualsInsensitive(msg.Context)) > 0)
                        {
                            lmsg.Remove(msg);
                        }
                    }


                    // Subscribers get the folded list before the managers run.
                    OnNewMessages?.Invoke(this, new NewMessagesEventArgs {Msgs = lmsg});

                    // at the bottom to avoid lock-up
                    foreach (MessageWithUserID msg in lmsg)
                    {
                        SoMgr.HandleIncomingMessage(msg);
                        FileMapManager.HandleIncomingMessage(msg);
                        PeerCache.HandleIncomingMessage(msg);
                        NotificationHub.HandleIncomingMessage(msg);
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }
            }

            // IMPORTANT NOTE: THIS METHOD EXISTS IN A PARALLEL CLASS - ONE FOR THIS CIRCLE ONLY, AND ONE FOR APP WIDE CACHE
            protected bool NeedToPeerCacheMessage(MessageTypes mt)
            {
                // True for profile name and picture messages, chat messages and Q&A messages. Only
                // these are added to the peer message cache in ProcessCloudMsgWithUserID.
                return (mt == MessageTypes.DeviceToDevice_ProfileName  ||
                        mt == MessageTypes.DeviceToDevice_ProfilePic   ||
                        MessageWithUserID.IsChatMsg((int)mt) ||
                        QandAConstants.IsQAMsg(mt));
            }
            #endregion

            #region Network messaging
            #region Cloud related
            /// <summary>
            /// Entry point for real-time messages. MessageWithUserID messages are decrypted and
            /// processed, auth verification requests start invite verification, and any other name
            /// is logged and ignored. Does nothing while PubSubEnabled is false. Exceptions are
            /// logged with the raw JSON.
            /// </summary>
            private void NewCloudRealTimeMessageCallback (string messageName, string jsonObj)
            {
                try
                {
                    if (!PubSubEnabled) // feature flag for debugging 
                    {
                        return;
                    }

                    if (messageName == MessagesPCL.MessageWithUserID.MessageName)
                    {
                        MessageWithUserID msg = JsonConvert.DeserializeObject<MessageWithUserID>(jsonObj);

                        log.DebugFormat ("{0} got message {1}  msgid {2}",  new StackFrame().GetMethod().Name,  msg.GetMsgTypeString(), msg.MsgID);

                        // A message that cannot be decrypted is logged and dropped.
                        bool bOk = FendaDorEncryption.DecryptMessageWithUserID(this, msg);

                        if (bOk)
                        {
                            ProcessCloudMsgWithUserID(msg);
                        }
                        else
                        {
                            log.InfoFormat ("{0} DecryptMessageWithUserID did not succeed for {1} - possibly not a member of the topic",  new StackFrame().GetMethod().Name, msg.GetMsgTypeString());
                        }
                    }
                    else if (messageName == MessagesPCL.RequestAuthVerification.MessageName)
                    {
                        log.InfoFormat ("{0} got message {1}",  new StackFrame().GetMethod().Name, messageName);
                       HandleRTMForRequestAuthVerification(jsonObj);
                    }
                    else
                    {
                        log.WarnFormat ("{0} got a messageName that will be ignored: {1}\r\njsonObj:{2}",  new StackFrame().GetMethod().Name, messageName, jsonObj.EscapeJson());
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => jsonObj), EH.Kv( () => messageName));
                }
            }

            /// <summary>
            /// Processes verification requests when the request's invite is in the local registry,
            /// and otherwise dumps the registry to the log. If nothing was verified either way, it
            /// retries once after 10 s on a task.
            /// </summary>
            private void HandleRTMForRequestAuthVerification(string jsonObj)
            {
                try
                {
                    bool bSuccess = false;
                    var ravObj = JsonConvert.DeserializeObject<RequestAuthVerification>(jsonObj);
                    
                    if (SoMgr.CircleSettingsContainer.InviteRegistry.Where(qry => qry.InviteID.EqualsInsensitive(ravObj.InviteID)).FirstOrDefault() != null)
                    {
                        bSuccess = ProcessAnyVerificationRequests();
                    }
                    else
                    {
                        var cnt = SoMgr.CircleSettingsContainer.InviteRegistry.Count;
                        log.WarnFormat ("#509 {0} could not process RAV InviteID '{1}' because was not in InviteRegistry.Count == {2}", 
                            new StackFrame().GetMethod().Name, ravObj.InviteID, cnt);

                        // A snapshot copy is logged, so changes to the registry during the dump do
                        // not disturb the loop.
                        var tempInvites = SoMgr.CircleSettingsContainer.InviteRegistry.Select(qry => qry).ToList();
                        int i = 0;
                        foreach (var inv in tempInvites)
                        {
                            log.InfoFormat ("#509 {0} INVITE DUMP #{1}:  ====>    {2}",  new StackFrame().GetMethod().Name, ++i, inv.ToString());
                        }
                    }

                    if (!bSuccess)
                    {
                        // This can happen when the invite isn't written into the db (because this RTM was a mandatory pre-startup msg) 
                        // and we receive an RTM with info it didn't understand (a race condition)

                        // so the fix: Re-attempt ProcessAnyVerificationRequests

                        log.InfoFormat ("{0} although we received RTM to process auths, we did not find any to auth. Therefore retrying in {1} ms",  new StackFrame().GetMethod().Name, 10000);

                        Task.Factory.StartNew(() =>
                        {
                            if (ClientShared.SleepSafe(10000))
                            {
                                log.InfoFormat ("{0} retrying auth process",  new StackFrame().GetMethod().Name);
                                ProcessAnyVerificationRequests();
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    EH.StdLogException(log, e, EH.Kv( () => jsonObj), EH.Kv( () => AppID));
                }
            }

            // The net to handle single messages from cloud
            // #pa-12062 commmon code has now been consolidated so touch it with care
            public void ProcessCloudMsgWithUserID(MessageWithUserID msg)
            {
                // Runs on a task, so the callback returns at once. The sender's cache is fetched
                // or created before the type check, so it exists even for message types that are
                // not cached.
                Task.Factory.StartNew(() =>
                {
                    // In the Peer cache, add the RTM message for both the device & cloud message cache
                    IncomingMessageCache pe = PeerCache.GetCreateMsgCacheForDeviceProfile(msg.UserID);
                    if (NeedToPeerCacheMessage((MessageTypes)msg.MsgType))
                    {
                        if (pe != null)
                        {
                            pe.AddNetworkMessageToPeerCache(msg.ToSavedMessage());
                        }
                        else
                        {
                            log.WarnFormat("Could not add network message to peer cache! PD was null.  msgid:{0}", msg.MsgID);
                        }
                    }

                    // doesn't wait for tasks 
                    msg.IsRealTimeMessage = true;
                    // Marked real-time before the backend sees it.
                    BackendProcessNewMessage(msg);
                });
            }

            // Sends transient, unencrypted messages, very little point in saving these to disk. 
            public MessageWithUserID SendMessageForThisDevice (MessageTypes msgType, MessageSubTypes msgSubType = MessageSubTypes.APresentationIsNotNeeded)
            {
                // Builds an unencrypted message holding only this device, circle, type, subtype
                // and time. It is posted on a task and returned at once; nothing is saved.
                MessageWithUserID msg = null;
                try
                {
                    msg               = new MessageWithUserID(FendaDorConfig.DeviceProfileID, AppID, ""); 
                    msg.MsgType       = (int)msgType;
                    msg.MsgSubType    = (int)msgSubType;
                    msg.MsgTime       = G.TimeFix.UtcNow;
                    
                    Task.Factory.StartNew(() => 
                                              {
                                                  PostObject(MessageWithUserID.MessageName, msg);
                                              });
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => msgType));
                }

                return msg;
            }

            /// <summary>
            /// Unencrypted and not saved. The message is posted on a task and returned at once.
            /// </summary>
            public MessageWithUserID SendMarkupTextMessage(string channelID, string objectPath, string context, string markupText, MessageSubTypes msgSubType = MessageSubTypes.APresentationIsNotNeeded)
            {
                MessageWithUserID msg   = new MessageWithUserID(FendaDorConfig.DeviceProfileID, AppID, markupText); 
                msg.MsgType             = (int)MessageTypes.MarkupText;
                msg.MsgSubType          = (int)msgSubType;
                msg.ChannelID           = channelID;
                msg.ObjectPath          = objectPath;     // PA type, virtual path, user name, file name, etc, or blank depending...
                msg.Context             = context;        // specific path, id, guid, or context info
                msg.MsgTime             = G.TimeFix.UtcNow;
                
                Task.Factory.StartNew(() => 
                                          {
                                              PostObject(MessageWithUserID.MessageName, msg);
                                          });

                return msg;
            }

            /// <summary>
            /// Builds and posts the message entirely on a task, so nothing is returned and posting
            /// errors are only logged by PostObject.
            /// </summary>
            public void SendMessage(MessageTypes msgType, string txt, MessageSubTypes msgSubType = MessageSubTypes.APresentationIsNotNeeded)
            {
                Task.Factory.StartNew(() => 
                {
                    MessageWithUserID msg   = new MessageWithUserID(FendaDorConfig.DeviceProfileID, AppID, txt); 
                    msg.MsgType             = (int)msgType;
                    msg.MsgSubType          = (int)msgSubType;
                    msg.MsgTime             = G.TimeFix.UtcNow;
                    PostObject(MessageWithUserID.MessageName, msg);
                });
            }

            /// <summary>
            /// Copies every SavedMessage field, including MsgID, into an unencrypted message. It is
            /// posted on a task and, if asked, also processed locally as a real-time message.
            /// </summary>
            public MessageWithUserID SendMessage(SavedMessage sm, bool processLocalBackendAlso = false)
            {
                MessageWithUserID msg   = new MessageWithUserID(FendaDorConfig.DeviceProfileID, AppID, sm.MarkupText); 
                msg.MsgType             = sm.MessageType;
                msg.MsgSubType          = sm.MessageSubType;
                msg.ChannelID           = sm.TopicID;
                msg.ObjectPath          = sm.ObjectPath; 
                msg.Context             = sm.Context;    
                msg.MsgID               = sm.MsgID;      
                msg.MsgTime             = sm.MsgTime;  
                msg.Base64Data          = sm.Base64Data;
                msg.AdditionalDataJson  = sm.AdditionalDataJson;
                
                Task.Factory.StartNew(() => 
                                          {
                                              PostObject(MessageWithUserID.MessageName, msg);
                                          });

                if (processLocalBackendAlso)
                {
                    msg.IsRealTimeMessage = true;
                    BackendProcessNewMessage(msg);
                }

                return msg;
            }

            /// <summary>
            /// Makes two messages from the same SavedMessage. The encrypted one is posted; the
            /// plain one is processed locally and returned, so callers never handle ciphertext.
            /// </summary>
            private MessageWithUserID SendMessageEncrypted(SavedMessage sm, bool processLocalBackendAlso = false)
            {
                MessageWithUserID msg_noncrypt = sm.ToMsg(AppID, FendaDorConfig.DeviceProfileID);
                MessageWithUserID msg          = sm.ToMsg(AppID, FendaDorConfig.DeviceProfileID);

                // Text, base64 data and extra JSON are each encrypted with the topic ID of the
                // message. An empty topic ID, as TripleBlastRecordJsonMessage uses, is passed
                // through as is.
                msg.MarkupText         = FendaDorEncryption.EncryptAESStringToBase64(this, sm.TopicID, sm.MarkupText);
                msg.Base64Data         = FendaDorEncryption.EncryptAESStringToBase64(this, sm.TopicID, sm.Base64Data);
                msg.AdditionalDataJson = FendaDorEncryption.EncryptAESStringToBase64(this, sm.TopicID, sm.AdditionalDataJson);
                msg.Encrypted          = true;

                Task.Factory.StartNew(() => 
                                          {
                                              PostObject(MessageWithUserID.MessageName, msg);
                                          });
          
                if (processLocalBackendAlso)
                {
                    msg_noncrypt.IsRealTimeMessage = true;
                    BackendProcessNewMessage(msg_noncrypt);
                }

                return msg_noncrypt;
            }
            #endregion

            /// <summary>
            /// Asks peers to sync now, at most once every 3 s; calls within 3 s of the last
            /// accepted one are dropped. The message goes out 1.5 s later from a task.
            /// </summary>
            public void BroadcastFileSyncNow()
            {
                try
                {
                    const int NUMBER_OF_SECONDS_TO_WAIT_BEFORE_TRIGGERING_REMOTE_EVENT = 3;

                    // prevent too many of these
                    if (DateTime.UtcNow.Subtract(m_LastBroadcastFileSyncNow).TotalSeconds > NUMBER_OF_SECONDS_TO_WAIT_BEFORE_TRIGGERING_REMOTE_EVENT)
                    {
                        // Example: calls at 0 s, 2 s and 4 s post for 0 s and 4 s, and the call at
                        // 2 s is discarded. The first call always passes, since the field starts
                        // at DateTime.MinValue.
                        MessageWithUserID msg = new MessageWithUserID();
                        msg.MsgType    = (int)MessageTypes.FileSyncNow;
                        msg.MsgTime    = G.TimeFix.UtcNow;
                        msg.AppID      = AppID;
                        msg.UserID     = FendaDorConfig.DeviceProfileID;

                        // Recorded when the call is accepted, not when the message is posted.
                        m_LastBroadcastFileSyncNow = DateTime.UtcNow;

                        Task.Factory.StartNew(() => 
                                                  {
                                                      ClientShared.SleepSafe(SLEEP_MS_WAITING_FOR_PASQL);

                                                      log.Info ("Broadcasting FileSyncNow to peers");
                                                      PostObject(MessageWithUserID.MessageName, msg);
                                                  });
                    }
                    else
                    {
                        log.DebugFormat("Discarding {0} since has been recently requested", new StackFrame().GetMethod().Name);
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }
            }
 
            // There is no way to mark circle as non-qualifying with a process..
            // Just don't mark the profile as having done pvm sync ever.
            internal void HandlePvmEverSynced(SyncStatusEventArgs evt)
            {
                // Flips the flag once, when sync status first includes
                // FILE_SYNC_STATE_NON_USER_ATTACHMENT_COMPLETE. The flag is persisted to the
                // circle config under the settings mutex and OnFirstEverPvmSyncCompleted is
                // raised. Later calls do nothing.
                try
                {
                    if (!m_HasCompletedPvmSyncEver && evt.SyncStatus.SyncState.HasFlag(FileSyncState.FILE_SYNC_STATE_NON_USER_ATTACHMENT_COMPLETE))
                    {
                        log.InfoFormat ("{0} is flipping HasCompletedPvmSyncEver to true",  new StackFrame().GetMethod().Name);
                        m_HasCompletedPvmSyncEver = true;

                        var circleCfg = FendaDorConfig.GetCircleConfigFromAppID(AppID);
                        if (circleCfg != null)
                        {
                            using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
                            {
                                circleCfg.HasCompletedPvmSyncEver = m_HasCompletedPvmSyncEver;
                                FendaDorConfig.Settings.Save();
                            }
                        }

                        OnFirstEverPvmSyncCompleted?.Invoke(this, null);
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => evt));
                }
            }

            /// <summary>
            /// loadFromCfg true reads the persisted value and false the in-memory one. Both give
            /// false on errors, and the persisted read gives false when the circle has no config.
            /// </summary>
            public bool GetHasCompletedPvmSyncEver(bool loadFromCfg)
            {
                bool pvmSynced = false;

                try
                {
                    if (loadFromCfg)
                    {
                        var circleCfg = FendaDorConfig.GetCircleConfigFromAppID(AppID);
                        if (circleCfg != null)
                        {
                            pvmSynced = circleCfg.HasCompletedPvmSyncEver;
                        }
                    }
                    else
                    {
                        pvmSynced = m_HasCompletedPvmSyncEver;
                    }
                }
                catch (Exception ex)
                {
                    string circleID = AppID;
                    EH.StdLogException(log, ex, EH.Kv( () => circleID));
                }

                return pvmSynced;
            }
            #endregion

            #region Misc

            public string GetAppFolder()
            {
                return m_appFolder;
            }

            /// <summary>
            /// Empty string when settings cannot be read.
            /// </summary>
            public string GetCircleName ()
            {
                string retName = string.Empty;
               
                try
                {
                    retName= SoMgr.CircleSettingsContainer.CircleSettings.DisplayName;
                }
                catch(Exception ex)
                {
                    EH.StdLogException(log, ex);
                }

                return retName;
            }

            #region Messaging in storage and saved historical messages
            /// <summary>
            /// Passes straight through to PaSql, so it throws if called before the start-up task
            /// has created it.
            /// </summary>
            public List<MessageWithUserID> GetMessagesWithUserIdForObjectContext(string topicID, List<MessageTypes> msgTypes, ElapsedTimer et, string objectPath, string contextId, List<MessageSubTypes> msgSubTypes)
            {
                var lmsg = PaSql.GetMessagesWithUserIdForObjectContext (topicID, msgTypes, et, objectPath, contextId, msgSubTypes);

                return lmsg;
            }


            /// <summary>
            /// Builds a SavedMessage, appends it to the topic's message file and queues that file
            /// for the search index. When the append fails, the path handed to the index is empty.
            /// </summary>
            public SavedMessage SaveMessage(DateTime dt, MessageTypes msgType, MessageSubTypes msgSubType, string channelID, string objectPath, string context, string markupText, string base64Data, string additionalDataJson = "")
            {
                string     itemFullPath = string.Empty;
                SavedMessage sm = null;

                sm = new SavedMessage(dt, msgType, msgSubType, channelID, objectPath, context, markupText, base64Data, additionalDataJson);
                using (var rw = new RobustFileReaderWriter())
                {
                     if (rw.AppendSavedMessage (this, channelID, sm))
                     {
                         itemFullPath = rw.GetPvmFilePath();
                     }
                     else
                     {
                         EH.StdLog("Could not save message to file!", log, 70000, null, true, null, EH.Kv( () => msgType), EH.Kv( () => context), EH.Kv( () => markupText), EH.Kv( () => objectPath));
                     }
                }

                // WOS just needs to be notified, this only works because savedmessage and MessageWithUserID are the same except for details..
                PaSearchGlobal.Instance.LuceneIndex.EnqueueWorkItem(this, itemFullPath, string.Empty, "", "");

                return sm;
            }
            #endregion
            #endregion

            #region Tickets
            /// <summary>
            /// Sends a customer communication through the web service and returns its response as a
            /// dtoResult. It carries the user's name and email from the current master profile
            /// ("Not set" when empty or missing), this circle and device, the body and recent log
            /// text.
            /// </summary>
            public dtoResult SendTicket(MessagesPCL.dtoCustomerCommunication.CustomerCommunicationTypes iTicketType, string ticketSubType, string ticketBody)
            {
                dtoResult ret = new dtoResult();

                try
                {
                    string     userName     = string.Empty;
                    string     emailAddress = string.Empty;
                    MasterProfileSettings masterProf = PeerCache.GetMasterProfileCurrentUser();
                    if (masterProf != null)
                    {
                        userName     = masterProf.MasterProfileDisplayName.IsNullEmpty() ? "Not set" : masterProf.MasterProfileDisplayName;
                        emailAddress = masterProf.MasterProfileEmail.IsNullEmpty() ? "Not set" : masterProf.MasterProfileEmail;
                    }

                    dtoCustomerCommunication dto   = new dtoCustomerCommunication();
                    dto.CommMessageType            = iTicketType;
                    dto.CommSubType                = ticketSubType;
                    dto.CustomerID                 = CustomerID;
                    dto.CircleID                   = AppID;
                    dto.ClientUsername             = userName;
                    dto.ClientUserID               = FendaDorConfig.DeviceProfileID;
                    dto.ClientEmail                = emailAddress;
                    dto.CustomerMessage            =  ticketBody;
                    dto.RecentLogEntries           = log.GetMoreRecentEntries(20480, 40000);

                    string dtoJson = JsonConvert.SerializeObject(dto, Formatting.Indented);
                    log.Info(new StackFrame().GetMethod().Name + " " + iTicketType + "\r\n" + dtoJson);

                    ret = JsonConvert.DeserializeObject<dtoResult>(ClientShared.Instance.m_webService.DoWebStuff(AppID, JsonConvert.SerializeObject(dto)));
                }
                catch (Exception ex)
                {
                    ret.MessageText = String.Format ("Could not send ticket: {0} ", ex.Message);
                    EH.StdLogException(log, ex, EH.Kv( () => iTicketType), EH.Kv( () => ticketBody));
                }

                return ret;
            }
            #endregion
       
            public int GetUnreadCountForCircle()
            {
                int total = 0;

                try
                {
                    // Zero until the start-up task has created the unread helper.
                    if (m_unread != null)
                    {
                        total = m_unread.GetUnreadCountForCircle();
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }

                return total;
            }

            /// <summary>
            /// Moves a scope's last-read time forward only; an earlier or equal time changes
            /// nothing. FileUpdated is still raised for any non-empty scope. While PaSql is null,
            /// the call is repeated every 1.5 s on a task.
            /// </summary>
            public void SetLastReadTime(string scopeID, DateTime lastReadTime, MessageSubTypes scopeSubType)
            {
                try
                {
                    if (PaSql == null)
                    {
                        // This highly unlikely case can occur while the circle is coming up.
                        Task.Factory.StartNew(() =>
                                                  {
                                                      if (ClientShared.SleepSafe(SLEEP_MS_WAITING_FOR_PASQL))
                                                      {
                                                          SetLastReadTime(scopeID, lastReadTime, scopeSubType);
                                                      }
                                                  });
                    }
                    else
                    {
                        if (scopeID.NotNullEmpty())
                        {
                            // Peer cache does this for you.
                            if (m_unread != null)
                            {
                                // No need to do this if date isn't increasing.
                                DateTime last = m_unread.GetLastReadTime(scopeID);
                                // Example: stored 10:00 and new 09:00 is ignored; new 10:05 is
                                // stored.
                                if (lastReadTime > last)
                                {
                                    m_unread.SetLastReadTime(scopeID, lastReadTime, scopeSubType);
                                }
                            }

                            FileUpdatedEventArgs s = new FileUpdatedEventArgs { AppID = AppID };
                            FileUpdated?.Invoke(this, s);
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => lastReadTime), EH.Kv( () => scopeID));
                }
            }

            public Dictionary<string, UnreadCount> GetUnreadStats()
            {
                Dictionary<string, UnreadCount> s = new Dictionary<string, UnreadCount>();
                if (m_unread != null)
                {
                    foreach (var item in m_unread.UnreadCounts)
                    {
                        // Keyed by scope ID; if two entries share an ID, the later one wins.
                        s[item.ScopeID] = item;
                    }
                }

                return s;
            }
            #region #470 Invite and Revoke Invite Code
            /// <summary>
            /// Checks each pending invite with the cloud. When the response is empty or
            /// unsuccessful, or shows the invite completed, the invite is removed from the registry
            /// through SCU_UpdateCloudInviteRegistry. One web call per invite.
            /// </summary>
            public void CleanupInvalidInvites()
            {
                try
                {
                    using (MethodLoggerX.Log(""))
                    {
                        var localInvites = GetPendingInvites();
                        var cloudWS = ClientShared.Instance.m_webService;

                        foreach (var localInvite in localInvites)
                        {
                            string res        = cloudWS.DoWebStuff("unknown", JsonConvert.SerializeObject(new dtoGetInviteDetails { inviteID = localInvite.InviteID }));

                            dtoResult dtoW    = JsonConvert.DeserializeObject<dtoResult>(res);

                            bool bIsInvalid   = false;
                            // The emptiness test on res comes first, so dtoW is not read when the
                            // response was empty.
                            if (string.IsNullOrEmpty(res) || !dtoW.Result)
                            {
                                bIsInvalid = true;
                            }
                            else
                            {
                                // #470 NOTE: Invite entry is already 'complete' on cloud if inviter == joiner
                                dtoInvite cloudInviteToCheck = JsonConvert.DeserializeObject<dtoInvite>(dtoW.StringData1);
                                bIsInvalid                   = cloudInviteToCheck.Completed; 
                            }

                            if (bIsInvalid)
                            {
                                dtoResult ignored = new dtoResult();
                                SoMgr.SCU_UpdateCloudInviteRegistry(localInvite, true, ref ignored);

                                if(!ignored.Result)
                                {
                                    log.Error(ignored.MessageText);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }
            }

            /// <summary>
            /// Pending invites, newest first by creation date. Empty on error.
            /// </summary>
            public List<dtoInvite> GetPendingInvites()
            {
                List<dtoInvite> outList = new List<dtoInvite>();

                try
                {
                    outList = SoMgr.CircleSettingsContainer.InviteRegistry.Where(qry => qry.Completed == false).ToList();
                    
                    // Sorted descending by creation date
                    outList = outList.OrderByDescending(qry => qry.DateCreatedUTC).ToList();
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => AppID));
                }

                return outList;
            }

            /// <summary>
            /// Resends a pending invite, optionally to a new email address that is stored on the
            /// invite first. Returns the result as JSON with UI fields that always show the message
            /// and reopen the members page of the settings dialog.
            /// </summary>
            public string ResendInvite(string inviteID, string emailAddress)
            {
                dtoResult outDto     = new dtoResult();
                dtoInvite foundInvite = SoMgr.CircleSettingsContainer.InviteRegistry.Where(qry => qry.InviteID.EqualsInsensitive(inviteID) && qry.Completed == false).FirstOrDefault();

                if (foundInvite == null)
                {
                    Logging.LogSetErrorMessage(log, outDto, "Could not find pending invite for ID {0}", inviteID);
                }
                else
                {
                    if (!emailAddress.IsNullEmpty())
                    {
                        foundInvite.EmailAddress = emailAddress;
                    }

                    outDto = InviteClient.SendInvite(foundInvite);

                    if (outDto.Result)
                    {
                        outDto.MessageText = "The invite has been resent to '"+ foundInvite.EmailAddress + "'." ;
                    }
                }

                outDto.UnBlockUI = true;
                outDto.AlwaysShowMessage = true;
                outDto.ExecuteFunction = "circleSettingDialog.showDialogCircleSetting('members');";

                return JsonConvert.SerializeObject(outDto);
            }

            // call within a Task.Factory
            public string RevokeInvite(string inviteID)
            {
                // Same pattern as ResendInvite. The invite is removed through
                // SCU_UpdateCloudInviteRegistry with true, and the message names the email, or the
                // invitee name when there is no email.
                dtoResult outDto     = new dtoResult();

                try
                {
                    dtoInvite foundInvite = SoMgr.CircleSettingsContainer.InviteRegistry.Where(qry => qry.InviteID.EqualsInsensitive(inviteID) && qry.Completed == false).FirstOrDefault();

                    if (foundInvite == null)
                    {
                        Logging.LogSetErrorMessage(log, outDto, "Could not find pending invite for ID {0}", inviteID);
                    }
                    else
                    {
                        SoMgr.SCU_UpdateCloudInviteRegistry(foundInvite, true, ref outDto);

                        if (outDto.Result)
                        {
                            string tempDispName = foundInvite.EmailAddress;
                            if (tempDispName.IsNullEmpty()) { tempDispName = foundInvite.InviteeName; }
                            outDto.MessageText = string.Format ("The invite for '{0}' has been revoked.", tempDispName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogExceptionSetErrorMessage(log, outDto, ex, "Failure revoking invite/ ID:{0}", inviteID); 
                }

                outDto.UnBlockUI = true;
                outDto.AlwaysShowMessage = true;
                outDto.ExecuteFunction = "circleSettingDialog.showCircleMemberPage();";

                return JsonConvert.SerializeObject(outDto);
            }

            /// <summary>
            /// Fills in an auth code and invite ID when missing and checks the ID against the local
            /// registry. It copies inviter details from the current profile and sets creation and
            /// expiry times. The invite is registered in the cloud registry, and only then sent.
            /// Each failure leaves a message in the result; UnBlockUI is always set.
            /// </summary>
            public dtoResult SendInvite(dtoInvite invite)
            {
                if (invite.AuthCode.IsNullEmpty())
                {
                    // Four-character auth code when the caller gave none; a missing invite ID
                    // below gets six characters.
                    invite.AuthCode = IdGenerator.GetInviteId(4);
                }

                const int MAX_TRIES_BEFORE_FAULT = 500;

                // Finally, ensure that invite ID is not too close to something that's currently in the cloud registry
                int count = 0;
                bool bUnique = false;
                do
                {
                    if (invite.InviteID.IsNullEmpty()) { invite.InviteID = IdGenerator.GetInviteId(6); }
                
                    // Compared exactly with local registry IDs. An unused ID ends the loop.
                    if (SoMgr.CircleSettingsContainer.InviteRegistry.Where(qry => qry.InviteID == invite.InviteID).FirstOrDefault() == null)
                    {
                        bUnique = true;
                        break; // good condition
                    }
                } while (count++ <= MAX_TRIES_BEFORE_FAULT);
                        
                // IMPORTANT - max tries to prevent infinite loop (since we don't know if we are online and we don't know whether we should actually succeed)
                if (!bUnique)
                {
                    EH.StdLog("Sanity check exceeded on InviteID generate", log, 70000, null, true, null);
                }

                dtoResult ret              = new dtoResult();
                MasterProfileSettings profile = PeerCache.GetMasterProfileCurrentUser();
                if (profile != null)
                {
                    invite.Inviter          = profile.MasterProfileDisplayName;
                    invite.InviterEmail     = profile.MasterProfileEmail;
                    invite.InviterPhone     = profile.MasterProfilePhone;
                    invite.InviterID        = FendaDorConfig.DeviceProfileID;
                    invite.CustomerID       = CustomerID;
                    // Must be set before FetchExpirationDate, which adds the server's minutes to
                    // it.
                    invite.DateCreatedUTC   = G.TimeFix.UtcNow;
                    // #920 - Validate expiration date before completing either step.
                    bool bOk = FetchExpirationDate(invite);

                    if (bOk)
                    {
                        SoMgr.SCU_UpdateCloudInviteRegistry(invite, false, ref ret);
                        // The registry entry already has the auth code at this point. The code is
                        // kept here to restore after sending.
                        string alwaysSetInviteAuthCode = invite.AuthCode;

                        if (ret.Result)
                        {
                            // Without an SMS number, the auth code is blanked so
                            // InviteClient.SendInvite does not receive it, and it is restored
                            // right after. ObjectData2 returns the invite with its code.
                            if (invite.SMSNumber.IsNullEmpty()) { invite.AuthCode = string.Empty; }
                            ret = InviteClient.SendInvite(invite);
                            invite.AuthCode = alwaysSetInviteAuthCode;
                            ret.ObjectData2 = invite;
                        }
                        else
                        {
                            ret.MessageText = "Unable to complete operation. Are you online?";
                        }
                    }
                    else
                    {
                        ret.MessageText = "Unable to complete operation. Are you online?";
                    }
                }
                else
                {
                    ret.MessageText = "Fatal configuration error, could not get Profile.";
                }

                ret.UnBlockUI = true;

                return ret;
            }

            // #920 - returns true when the invite's expiration date could be set from the server value
            private static bool FetchExpirationDate(dtoInvite invite)
            {
                // Asks the web service for the expiry in minutes and sets DateExpiresUTC to
                // DateCreatedUTC plus that many minutes. Any failure, such as no connection,
                // returns false, and SendInvite reports that as an offline error.
                bool bRes = false;
                try
                {
                    int mins       = ConvertSafe.ToInt32(JsonConvert.DeserializeObject<dtoResult> (ClientShared.Instance.m_webService.DoWebStuff(string.Empty, 
                        JsonConvert.SerializeObject(new dtoGetExpiration())))
                                    .StringData1, 10080);
                    // Example: created at 12:00 UTC with a server value of 60 gives 13:00 UTC.
                    invite.DateExpiresUTC = invite.DateCreatedUTC.AddMinutes(mins);
                    log.InfoFormat ("{0} returning {1}",  new StackFrame().GetMethod().Name, invite.DateExpiresUTC);
                    bRes = true;
                }
                catch(Exception ex) { EH.StdLogException(log, ex, EH.Kv( () => invite)); }

                return bRes;
            }

            /// <summary>
            /// Handles at most one request per call, pulled from this circle's auth queue. Its auth
            /// code is decrypted with the circle private key and compared, ignoring case, with the
            /// invite's code. A match admits the device through ProcessAuthValidated; a mismatch or
            /// completed invite is reported as failed. A request still held at the end is
            /// abandoned. True only when a device was admitted.
            /// </summary>
            public bool ProcessAnyVerificationRequests()
            {
                bool bSuccess     = false;
                RequestAuthVerification rav = null;

                try
                {
                    // don't need to waste CPU and battery on this if there's no reason to
                    if (SoMgr.CircleSettingsContainer.InviteRegistry.Where(qry => !string.IsNullOrWhiteSpace(qry.AuthCode) && !qry.Completed).Count() == 0)
                    {
                        // With no pending invite carrying an auth code, nothing can be verified,
                        // so the web call is skipped.
                        return bSuccess;
                    }

                    // determine if it is our turn to process auth in the cloud
                    string bstr          = string.Empty;
                    ElapsedTimer edTimer = new ElapsedTimer("WebService.PullAuthVerificationRequest");
                    // The queue name is built from AppID and CustomerID. The request's LockToken
                    // is sent back with every completion or abandon.
                    bstr                 = WebService.PullAuthVerificationRequest(CircleNaming.GenerateAuthQueueName(AppID, CustomerID));
                    edTimer.ElapsedMs("WS call", 4000); // shouldn't need to wait more than a few seconds for this to complete

                    if (string.IsNullOrEmpty(bstr))
                    {
                        log.ErrorFormat ("{0} got back an empty string",  new StackFrame().GetMethod().Name);
                        EH.StdLog("PullAuthVerificationRequest got back an empty string - investigate", log, 70000, null, true, null);
                        return bSuccess; // something wrong here
                    }

                    dtoResult dtari  = JsonConvert.DeserializeObject<dtoResult>(bstr);
                    if (!dtari.Result)
                    {
                        log.WarnFormat ("{0} there was a problem in PullAuthVerificationRequest, check the server logs",  new StackFrame().GetMethod().Name);
                        return bSuccess; // something wrong here
                    }

                    // Null ObjectData1 means the queue had nothing, and false is returned.
                    if (dtari.ObjectData1 != null)
                    {
                        rav     = ((JObject)dtari.ObjectData1).ToObject<RequestAuthVerification>();

                        dtoInvite invite = SoMgr.CircleSettingsContainer.InviteRegistry.Where(qry => qry.InviteID.EqualsInsensitive(rav.InviteID)).FirstOrDefault();
                        // An unknown invite leaves rav set, so AbandonSafe releases it below.
                        if (invite == null)
                        {
                            log.WarnFormat ("AbandonVerification for RequestAuthVerification because invite not found in CircleSettingsContainer.InviteRegistry {0}",
                                rav.InviteID);
                        }
                        else if (invite.Completed)
                        {
                            log.WarnFormat ("The invite {0} has already been completed. Marking this RAV complete", rav.InviteID);

                            dtoCompleteVerifyAuthCode dto2 = new dtoCompleteVerifyAuthCode
                            {
                                ravID = rav.ID,
                                profileID = rav.DeviceProfileID,
                                inviteID = rav.InviteID,
                                lockToken = rav.LockToken,
                                successful = false
                            };

                            WebService.DoWebStuff(AppID, JsonConvert.SerializeObject(dto2));
                            rav = null; // this will then abandon, which is potentialyl wasteful of time, but opportunity to make it unlocked is here CPU-wise
                        }
                        else
                        {
                            string inviteAuthCode = invite.AuthCode;
                            // Without a private key the request cannot be checked, and it is left
                            // for AbandonSafe.
                            if (CirclePrivateKey.IsNullEmpty())
                            {
                                log.WarnFormat ("CirclePrivateKey was empty, cannot {0} circleID {1}", new StackFrame().GetMethod().Name, AppID);
                            }
                            else
                            {
                                string decryptedRavAuthCode = string.Empty;
                                if (EncryptionCore.Decrypt2k(CirclePrivateKey, rav.AuthCode, out decryptedRavAuthCode))
                                {
                                    // string.Compare with ignoreCase true, so codes "ab12" and
                                    // "AB12" match.
                                    if (string.Compare(inviteAuthCode, decryptedRavAuthCode, true) == 0)
                                    {
                                        bSuccess = ProcessAuthValidated(ref rav, invite);
                                    }
                                    else
                                    {
                                        // A mismatch is reported as failed, and since rav is still
                                        // set it is also abandoned below.
                                        log.WarnFormat ("The auth code is invalid for inviteID {0} completing verification as FAILED", rav.InviteID);

                                        dtoCompleteVerifyAuthCode dto = new dtoCompleteVerifyAuthCode
                                        {
                                            ravID = rav.ID,
                                            profileID = rav.DeviceProfileID,
                                            inviteID = rav.InviteID,
                                            lockToken = rav.LockToken,
                                            successful = false
                                        };

                                        WebService.DoWebStuff(AppID, JsonConvert.SerializeObject(dto));
                                    }
                                }
                            }
                        }

                        // Skipped when rav is null: after reporting a completed invite, or when
                        // ProcessAuthValidated succeeded and cleared it.
                        AbandonSafe(rav);
                    }
                }
                catch (Exception ex)
                {
                    // Transient errors are not logged, but the request is still abandoned.
                    if (!ex.IsTransientException())
                    {
                        EH.StdLogException(log, ex);
                    }

                    AbandonSafe(rav);
                }

                return bSuccess;
            }

            /// <summary>
            /// Encrypts the circle AES key for the requesting device's public key and the circle
            /// private key for the cloud. It records the device in the invite's master profile,
            /// linked to an earlier profile holding this device if any, and sends both keys with
            /// the completion. On success rav becomes null so the caller does not abandon it, and
            /// another request is processed on a task.
            /// </summary>
            private bool ProcessAuthValidated(ref RequestAuthVerification rav, dtoInvite invite)
            {
                bool bSuccess = false;
                try
                {
                    string encryptedCircleAES = string.Empty;
                    
                    // Without circle.aes nothing can be handed to the new device; an error is
                    // logged and false returned.
                    string circleFilePathTemp = Path.Combine(GetChannelOrCircleFolder(string.Empty), "circle.aes");
                    if (File.Exists(circleFilePathTemp))
                    {
                        byte[] theAES  = null;

                        try
                        {
                            theAES = File.ReadAllBytes(circleFilePathTemp);
                        }
                        catch (Exception ex2)
                        {
                            RequestAuthVerification ravForLog = rav;
                            EH.StdLogException(log, ex2, EH.Kv( () => invite), EH.Kv( () => ravForLog));
                        }

                        if (theAES != null)
                        {
                            IProtectData     pd      = (IProtectData)Activator.CreateInstance(ClientShared.Instance.ProtectDataType);
                            // The raw key is recovered from its locally protected form, then
                            // re-encrypted with the new device's RSA public key.
                            byte[] aesByte           = pd.Unprotect(theAES);  // read data to B
                            encryptedCircleAES       = EncryptionCore.Encrypt2k(rav.PublicKey, aesByte);
                            string encryptedCirPrivKey = FendaDorEncryption.EncryptAESStringToBase64(this, string.Empty, CirclePrivateKey);

                            // profileID and all devices are persisted in device settings.
                            // We need to also check circle settings to see if there is a profile with any or all of the 
                            // new device IDs so that we can have both "in the same profile" for hist searching etc.
                            string hMPFID     = GetHistoricalMPFIDForDeviceProfileId(rav.DeviceProfileID);

                            // NOTE: These updates all update the MERGED SHARED SETTINGS for the circle
                            bSuccess = SoMgr.SCU_AuthCompleteRecordDeviceInMasterProfile(invite.MasterID, rav.DeviceProfileID, hMPFID);
                            if (bSuccess)
                            {
                                // When the device already belonged to a profile on the roster,
                                // that profile is set to joined again.
                                if (hMPFID.NotNullEmpty())
                                {
                                    // A duplicate MPFID will NOT be added
                                    GenericMemberManage gmm = new GenericMemberManage{MemberIds = new List<string> {hMPFID}, NewStatus = MemberJoinStatus.Member_Joined};
                                    bSuccess                = SoMgr.SCU_CircleMembersManage(gmm);
                                }

                                if (bSuccess)
                                {
                                    // mark auth code as verified if we are here
                                    dtoCompleteVerifyAuthCode dto = new dtoCompleteVerifyAuthCode
                                    {
                                        ravID = rav.ID, 
                                        profileID = rav.DeviceProfileID, 
                                        inviteID = rav.InviteID, 
                                        lockToken = rav.LockToken, 
                                        successful = true, 
                                        circleAES = encryptedCircleAES, 
                                        circlePrivateKey = encryptedCirPrivKey, 
                                        HistoricalMPFID = hMPFID
                                    };

                                    WebService.DoWebStuff(AppID, JsonConvert.SerializeObject(dto));

                                    log.InfoFormat ("**IMPORTANT** The auth code verif was completed SUCCESSFULLY for inviteID {0}", rav.InviteID);
                                    bSuccess = true;
                                    // rav is passed by ref, so clearing it here tells
                                    // ProcessAnyVerificationRequests not to abandon it.
                                    rav      = null;

                                    // Marks the invite complete in settings, or queues a job for
                                    // it.
                                    SoMgr.MarkInviteCompleteVerifiedElseQueueJob(invite);

                                    // don't wanna stall queue while doing this
                                    Task.Factory.StartNew(() =>
                                    {
                                        ProcessAnyVerificationRequests();
                                    });
                                }
                                else { log.InfoFormat ("{0} could not update shared settings for this invite {1}  rav:{2}",  new StackFrame().GetMethod().Name, invite, rav); }
                            }
                            else { log.WarnFormat ("{0} AbandonVerification for RequestAuthVerification because failed to add deviceProfileID {1} {2} {3} ",  new StackFrame().GetMethod().Name, rav.InviteID, invite.MasterID, rav.DeviceProfileID);}
                        }
                    }
                    else { log.Error("Circle AES key not found."); }
                }
                catch(Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => invite));
                }
                
                return bSuccess;
            }

            /// <summary>
            /// Returns the master profile ID of the first roster member whose cached profile lists
            /// this device ID. Returns an empty string when none does or the lookup throws.
            /// </summary>
            private string GetHistoricalMPFIDForDeviceProfileId (string deviceProfileID)
            {
                string hMPFID = string.Empty;
                try
                {                
                    // profiles are written to settings only, so look the device up through the member roster
                    foreach (MemberJoinStatusEntry mjse in SoMgr.CircleSettingsContainer.MemberRoster)
                    {
                        MasterProfileSettings mpfTemp = PeerCache.GetMasterProfileByID(mjse.MJS_MasterProfileID);
                        if (mpfTemp != null && mpfTemp.HasDeviceID(deviceProfileID))
                        {
                            hMPFID = mpfTemp.MasterProfileID;
                            break;
                        }
                    }

                    log.InfoFormat ("{0} is returning {1}",  new StackFrame().GetMethod().Name, hMPFID);
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => deviceProfileID));
                }

                return hMPFID;
            }

            /// <summary>
            /// Releases a request's lock in the cloud using the invite ID and lock token. A null
            /// request does nothing, and errors are only logged.
            /// </summary>
            private void AbandonSafe (RequestAuthVerification rav)
            {
                try
                {
                    if (rav != null)
                    {
                        using (MethodLoggerX.Log(""))
                        {
                            // this call can fail safely - the rav will just timeout
                            dtoAbandonVerification dto = new dtoAbandonVerification
                            {
                                inviteID = rav.InviteID, 
                                lockToken = rav.LockToken
                            };

                            WebService.DoWebStuff(AppID, JsonConvert.SerializeObject(dto));
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => rav));
                }
            }


            // #956 - support for wildcard patterns
            private bool MatchesWildcard(string pattern, string toCheck)
            {
                // Regex.Escape turns '*' into \* and '?' into \?, which are then replaced by .*
                // and a single dot. Example: pattern rep?rt*.docx becomes ^rep.rt.*\.docx$.
                string convPat = Regex.Escape(pattern).Replace("\\*", REGEX_MATCH_ANYTHING).Replace("\\?", ".");
                string regexString = "^" + convPat + "$";
                // Anchored and case-insensitive, so Report1.DOCX matches the example while
                // myreport.docx does not.
                bool match         = new Regex(regexString, RegexOptions.IgnoreCase).IsMatch(toCheck);
                return match;
            }
            #endregion

            /// <summary>
            /// Same result as PeerCache.GetMasterProfileCurrentUser.
            /// </summary>
            public MasterProfileSettings MasterProfile()
            {
                return PeerCache.GetMasterProfileCurrentUser(); // IMPORTANT NOTE! --> use THIS method to get MasterProfile like we do in the android client
            }

            #region Debugging, logging, etc
            /// <summary>
            /// Reads Settings, so it throws if SoMgr has not been created yet.
            /// </summary>
            public override string ToString()
            {
                return string.Format("circle id:{0} '{1}'", AppID,  Settings.DisplayName);
            }

            public IPALog GetSubLogger()
            {
                return circleLogger;
            }

            #region Edit and Comment

            // Placed here instead of in edit manager so that platform-specific differences in the views can use common code here
            public dtoResult PrepareChannelFileForReadOnlyView(string fmapID, bool bTrueForCommentFalseForView, out string tempFileFullPathOnDisk, out bool ownedByMe)
            {
                // Puts a decrypted copy of a file into the read-only commenting or viewing folder
                // and returns its path. When the file is not local yet, an on-demand download
                // starts, dtoret carries EnsureFileAvailableLocally's marker fields and the path
                // stays empty. .doc files are refused for both uses.
                dtoResult dtoret = new dtoResult();
                ownedByMe        = false;
                tempFileFullPathOnDisk = string.Empty;

                try
                {
                    FileRecord file = GetGlobalFileRecordFromFMAP(fmapID);
                    // Selective-download aware: a missing file starts a download and returns
                    // false, so the caller checks dtoret.StringData1 for the marker.
                    if (EnsureFileAvailableLocally(dtoret, file, isSelectiveDownloadAware:true))
                    {
                        string ext = Path.GetExtension(file.FileName);
                        if (file == null)
                        {
                            Logging.LogSetErrorMessage(log, dtoret, "Could not load file with ID: {0}", fmapID);
                        }
                        else if (WordExtensionsNotSupportedForCommenting.Contains(ext))
                        {
                            Logging.LogSetErrorMessage(log, dtoret, "The Comments feature does not support files of type '{0}'. To use the Comments feature, please convert the document to '.docx' format and add it to the circle.", ext);
                        }
                        else
                        {
                            // true selects ReadOnlyCommenting, false ReadOnlyView.
                            string readonlyFolder = bTrueForCommentFalseForView ? GetChannelCommentReadOnlyAttachmentsFolder(file.TopicID) : GetChannelViewReadOnlyAttachmentsFolder(file.TopicID);
                            // The owner comparison ignores case and surrounding spaces.
                            ownedByMe       = StringExtension.EqualsInsensitiveTrim(FendaDorConfig.DeviceProfileID, file.OwnerID);

                            // Using LocalViewName here 
                            string outFile  = Path.Combine(readonlyFolder, file.GetLocalViewName());

                            // delete it unless it is owned by me (or oob)
                            if (Paths.SafeDelete(outFile))
                            {
                                // A fresh copy is written only when the old one could be deleted.
                                // Otherwise the existing file is returned with Result true.
                                FendaDorEncryption.GetCircleFileToLocalFile(dtoret, this, file, outFile, true);
                                ClientShared.Instance.m_clientBackgroundTasks.m_tempFileManager.UserViewTempFileWritten();
                            }
                            else
                            {
                                dtoret.Result = true; // because we're returning the file - one file; always works
                            }

                            // one place here gets harmony with UI and avoids breaking null return condition checks
                            tempFileFullPathOnDisk = outFile;
                        }
                    }
                }
                catch (Exception ex)
                {
                    string tempFileFullPathOnDiskForLog = tempFileFullPathOnDisk;
                    EH.StdLogException(log, ex, EH.Kv( () => tempFileFullPathOnDiskForLog), EH.Kv( () => fmapID));
                }

                return dtoret;
            }

            /// <summary>
            /// Returns a path to an editable working copy in the EditsInProgress folder. An
            /// existing copy is reused as is, so edits in progress survive. Otherwise the file is
            /// decrypted there or, if not encrypted, copied. Nothing happens when the file is not
            /// available locally.
            /// </summary>
            public dtoResult PrepareChannelFileForEditing (FileRecord fileRec, out string editFileFullPathOnDisk)
            {
                dtoResult ret             = new dtoResult();
                editFileFullPathOnDisk    = string.Empty;

                try
                {
                    // Not selective-download aware, so a missing file gives the replication
                    // message and Result false.
                    if (fileRec != null  && EnsureFileAvailableLocally(ret, fileRec, true))
                    {
                        string origFileFullPath = fileRec.GetLocalFullPath(this);
                        string outFullPath      = GetChannelEditAttachmentsFullPath(fileRec);
                        if (File.Exists(outFullPath))
                        {
                            editFileFullPathOnDisk = outFullPath;
                            ret.Result             = true;
                        }
                        else if (fileRec.Encrypted)
                        {
                            if (FendaDorEncryption.DecryptAESFileToFileEasyOnMemory(this, fileRec.TopicID, origFileFullPath, outFullPath))
                            {
                                editFileFullPathOnDisk = outFullPath;
                                ret.Result = true;
                            }
                            else
                            {
                                Logging.LogSetErrorMessage(log, ret, "There was a problem decrypting the file '{0}'.", fileRec.FileName);
                            }
                        }
                        else
                        {
                            if (Paths.SafeCopy(origFileFullPath, outFullPath, true))
                            {
                                editFileFullPathOnDisk = outFullPath;
                                ret.Result             = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string editFileFullPathOnDiskForLog = editFileFullPathOnDisk;
                    Logging.LogExceptionSetErrorMessage(log, ret, ex, "Could not prepare file for editing: {0}\r\n{1}", ex.Message, editFileFullPathOnDiskForLog);
                }

                return ret;
            }

            /// <summary>
            /// Compares the working copy with the record by MD5 of the form the cloud holds;
            /// encrypted files are re-encrypted into a temp file first. Returns false on any error.
            /// </summary>
            public bool IsEditedFileChanged (FileRecord fileRec)
            {
                bool bRetVal = false;

                try
                {
                    string fileName = GetChannelEditAttachmentsFullPath(fileRec);

                    string   md5    = string.Empty;
                    if (fileRec.Encrypted)
                    {
                        using (CircleTempfile tw = new CircleTempfile(this))
                        {
                            if (FendaDorEncryption.EncryptAESFileToFileEasyOnMemory(this, fileRec.TopicID, fileName, tw.FilePath))
                            {
                                md5 = HashCrc32.GetAzureMD5(tw.FilePath);
                            }
                        }
                    }
                    else
                    {
                        md5 = HashCrc32.GetAzureMD5(fileName);
                    }

                    // An empty hash from a failed encryption also counts as changed, unless the
                    // stored hash is empty too.
                    bRetVal = md5 != fileRec.LocalFile_MD5;

                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => fileRec));
                }

                log.InfoFormat ("{0} returning {1} for {2}",  new StackFrame().GetMethod().Name, bRetVal, fileRec.FileName);
                return bRetVal;
            }

            /// <summary>
            /// Checks a file in. With file sync stopped and its mutex held, a changed working copy
            /// becomes a new revision, then the check-in is recorded. Success deletes the working
            /// copy; a failed check-in after a revision was added deletes that revision. File sync
            /// restarts and a sync is requested on every path, errors included.
            /// </summary>
            public dtoResult ReleaseChannelFile(FileRecord fileRec, string checkinComment)
            {
                dtoResult ret       = new dtoResult();
                string editFileName = string.Empty;

                try
                {
                    editFileName = GetChannelEditAttachmentsFullPath(fileRec);

                    log.InfoFormat ("{0} for '{1}' about to add new revision and update SharedFileDetails LockedByDeviceProfileId.",  new StackFrame().GetMethod().Name, editFileName);

                    // Without a working copy nothing is checked in, and file sync is still
                    // restarted below.
                    if (!File.Exists(editFileName))
                    { 
                        Logging.LogSetErrorMessage(log, ret, "The file could not be released. Could not find file.\r\n\r\nPath: {0}", editFileName);
                    }
                    else
                    {
                        // Don't sync just now while we alter the file.
                        FileMapManager.Stop();
                        // Holding the sync mutex keeps file sync out while the revision and
                        // check-in are made.
                        using (PaMutex pmutx = FileMapManager.GetFileSyncMutex(30))
                        {
                            if (pmutx.OwnsMutex)
                            {
                                bool  bRevisionUpdated = false;
                                if (IsEditedFileChanged(fileRec))
                                {
                                    ret             = AddNewRevision(fileRec.TopicID, editFileName, fileRec.GetBaseRevisionID(), checkinComment);
                                    bRevisionUpdated = ret.Result;
                                }
                                else
                                {
                                    ret.Result = true;
                                    log.InfoFormat("The edited file was unchanged, no new revision will be added. {0}", fileRec.FileName);
                                }

                                if (ret.Result)
                                {
                                    // Reached for unchanged files too, so a file can be released
                                    // without adding a revision.
                                    ret = SoMgr.SCU_CheckInOutFileVerifiedCloudCall(fileRec, true);

                                    if (ret.Result)
                                    {
                                        Paths.SafeDelete(editFileName);
                                    }
                                    else
                                    {
                                        if (bRevisionUpdated)
                                        {
                                            // In this case we need to recover from failure, because, after all, we did already add a new revision,
                                            // and that only cannot be rolled back manually, so, we need to undelete it, or change baseLinerev in sharedFileDetails
                                            // is the quickest and safest way to handle this.
                                            log.WarnFormat("{0} SharedFileDetails checkin failed. Reversing txn by deleting latest revision.", new StackFrame().GetMethod().Name);
                                            // Undo step, so the revision list does not hold a
                                            // revision that the failed check-in never recorded.
                                            FileMapManager.DeleteLatestRevision(fileRec);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Logging.LogSetErrorMessage(log, ret, "Unable to obtain file sync lock. Please try again later."); 
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string editFileNameForLog = editFileName;
                    Logging.LogExceptionSetErrorMessage(log, ret, ex, "Could not release file: {0}\r\n{1}", ex.Message, Path.GetFileName(editFileNameForLog));
                }

                FileMapManager.Start();
                DoFileSyncSoon();
                
                return ret;
            }

            /// <summary>
            /// Looks the record up first. An unknown FMAP ID sets an error message and returns
            /// false.
            /// </summary>
            public bool EnsureFileAvailableLocally(dtoResult result, string fmapID, bool isSelectiveDownloadAware)
            {
                bool bRetVal = false;

                FileRecord fileRec = GetGlobalFileRecordFromFMAP(fmapID);
                if (fileRec == null)
                {
                    Logging.LogSetErrorMessage(log, result, "Failed to find file with ID {0}", fmapID);
                }
                else
                {
                    bRetVal = EnsureFileAvailableLocally(result, fileRec, isSelectiveDownloadAware);
                }

                return bRetVal;
            }

            /// <summary>
            /// True only when the file is on disk and ready. If not, and selective-download aware,
            /// it asks for the file to be kept available, starts an on-demand sync and returns
            /// false with Result true and marker fields (StringData1 marker, StringData3 FMAP ID,
            /// StringData4 name). Otherwise it sets a retry-later message.
            /// </summary>
            public bool EnsureFileAvailableLocally(dtoResult result, FileRecord fileRec, bool isSelectiveDownloadAware = false)
            {
                 bool bRetVal = false;

                try
                {
                    fileRec.GetLocalFullPath(this);

                    if (!fileRec.OnDiskAndReady(this))
                    {
                        if (isSelectiveDownloadAware)
                        {
                            ClientShared.Instance.ReplicationBehaviorUpdate(AppID, fileRec.GetBaseRevisionID(), PaObjectType.FileMap, FileReplicateBehavior.EnsureAvailableNowPossiblyGroomLater);

                            result.Result            = true;
                            result.StringData1       = "FILE_NOT_ON_DISK_ONDEMAND_SYNC_INITIATED";
                            result.StringData2       = "0";
                            result.StringData3       = fileRec.FmapID;
                            result.StringData4       = fileRec.FileName;
                            result.ObjectData1       = false;      // this was an OR statement

                            FileMapManager.OnDemandSync(fileRec);
                        }
                        else
                        {
                            Logging.LogSetErrorMessage(log, 60000, result, "The file '{0}' has not been replicated from peers yet. Please try again in a few minutes.",  fileRec.FileName);
                        }
                    }
                    else
                    {
                        bRetVal = true;
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => fileRec));
                }

                return bRetVal;
            }

            /// <summary>
            /// Gives a path to an editable copy in StringData1. If this device already has the file
            /// checked out, the copy is prepared again. Otherwise peers are asked through the cloud
            /// whether another user holds it, and the file is checked out only when that call
            /// succeeds and nobody does.
            /// </summary>
            public dtoResult EnsureCheckoutChannelFile(FileRecord fileRec)
            {
                dtoResult ret              = new dtoResult();
                string editFileName = string.Empty;
                if (FileMapManager.IsFileCheckedOutThisDevice(fileRec))
                {
                    // just return a file name...
                    ret             = PrepareChannelFileForEditing(fileRec, out editFileName);
                    ret.StringData1 = editFileName;
                }
                else
                {
                    bool bIsCheckedOutElsewhere = false;
                    string whoKnows             = string.Empty;
                    if (FileMapManager.IsFileCheckedOutElsewhereVerifiedCloudCall(fileRec, out bIsCheckedOutElsewhere, out whoKnows))
                    {
                        if (bIsCheckedOutElsewhere)
                        {
                            Logging.LogSetErrorMessage(log, ret, "This file is currently checked out by '{0}'", whoKnows);
                        }
                        else
                        {
                            // check it out
                            ret = SoMgr.SCU_CheckInOutFileVerifiedCloudCall (fileRec, false);
                            if (ret.Result)
                            {
                                // Any leftover working copy is deleted first, because
                                // PrepareChannelFileForEditing would otherwise reuse it instead of
                                // starting from the current file.
                                Paths.SafeDelete(GetChannelEditAttachmentsFullPath(fileRec));
                                ret             = PrepareChannelFileForEditing(fileRec, out editFileName);
                                ret.StringData1 = editFileName;
                            }
                        }
                    }
                    else
                    {
                        Logging.LogSetErrorMessage(log, ret, "Could not contact peers to complete transaction. Are you online?");
                    }
                }


                return ret;
            }

            /// <summary>
            /// Undoes a check-out made on this device. The revert is recorded in shared settings,
            /// then the working copy is deleted; a missing copy only warns.
            /// </summary>
            public dtoResult RevertChannelFile(string fmapID)
            {
                dtoResult ret       = new dtoResult();
                try
                {
                    FileRecord fileRec      = GetGlobalFileRecordFromFMAP(fmapID);
                    if (fileRec == null)
                    {
                        Logging.LogSetErrorMessage(log, ret, "Unable to locate file record for ID:{0}", fmapID);
                    }
                    else if (FileMapManager.IsFileCheckedOutThisDevice(fileRec))
                    {
                        ret = SoMgr.SCU_RevertFileVerifiedCloudCall(fileRec);
                        if (ret.Result)
                        {
                            string outFileName = GetChannelEditAttachmentsFullPath(fileRec);
                            if (File.Exists(outFileName))
                            {
                                log.InfoFormat("{0} deleting local file due to revert action '{1}'", new StackFrame().GetMethod().Name, outFileName);
                                Paths.SafeDelete(outFileName);
                            }
                            else
                            {
                                log.WarnFormat("{0} could not find local file to delete '{1}'", new StackFrame().GetMethod().Name, outFileName);
                            }

                            // nothing to do, file like any notifies others will come down the pike
                        }
                        else
                        {
                            Logging.LogSetErrorMessage(log, ret, "Could not contact peers to complete transaction. Are you online?");
                        }
                    }
                    else
                    {
                        Logging.LogSetErrorMessage(log, ret, "The file '{0}' is not checked out to this device.", fileRec?.FileName);
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => fmapID));
                    Logging.LogExceptionSetErrorMessage(log, ret, ex, "There was a problem reverting the file: {0}", ex.Message);
                }

                return ret;
            }

            public string GetChannelViewReadOnlyAttachmentsFolder(string channelID)
            {
                return GetWorkingFolderForEditOrView(channelID, "ReadOnlyView");
            }

            public string GetChannelCommentReadOnlyAttachmentsFolder(string channelID)
            {
                string outPath = string.Empty;

                try
                {
                    outPath     = Path.Combine(GetChannelOrCircleFolder(channelID), "ReadOnlyCommenting");
                    Paths.EnsureFolderExists(outPath);
                }
                catch (Exception ex)
                {
                    // just in case
                    outPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    EH.StdLogException(log, ex);
                }

                return outPath;
            }

            public string GetChannelEditAttachmentsFullPath(FileRecord fileRec)
            {
                return Path.Combine(GetWorkingFolderForEditOrView(fileRec.TopicID, "EditsInProgress"), fileRec.FileName);
            }

            /// <summary>
            /// Returns the working folder for a subfolder. The override from client settings is
            /// used only if it exists, is writable, and the subfolder can be created and written.
            /// Otherwise the subfolder goes under the topic folder. On an exception the local
            /// application data folder itself is returned, without the subfolder.
            /// </summary>
            private string GetWorkingFolderForEditOrView(string channelID, string subFolder)
            {
                string outPath = string.Empty;

                try
                {
                    bool bUseAlt = false;
                    // Example: with a writable override D:\work and subfolder EditsInProgress the
                    // result is D:\work\EditsInProgress. If D:\work does not exist, it is {topic
                    // folder}\EditsInProgress.
                    if (FendaDorConfig.Settings.OverrideWorkingFolderForEditView.NotNullEmpty())
                    {
                        log.InfoFormat ("{0} testing path {1}",  new StackFrame().GetMethod().Name, FendaDorConfig.Settings.OverrideWorkingFolderForEditView);

                        // DEBUG NOTE - This is quite useful for debugging.

                        // routine for deciding whether to use the override value
                        if (Directory.Exists(FendaDorConfig.Settings.OverrideWorkingFolderForEditView))            // exists
                        {
                            if (Paths.IsWritable(FendaDorConfig.Settings.OverrideWorkingFolderForEditView)) // writable
                            {
                                outPath = Path.Combine(FendaDorConfig.Settings.OverrideWorkingFolderForEditView, subFolder);
                                if (Directory.CreateDirectory(outPath).Exists)
                                {
                                    bUseAlt = Paths.IsWritable(outPath); // writable w/subfdr
                                    if (!bUseAlt)
                                    {
                                        log.WarnFormat ("{0} could not write to {1}", new StackFrame().GetMethod().Name, outPath);
                                    }
                                }
                                else
                                {
                                    log.WarnFormat ("{0} folder does not exist {1}", new StackFrame().GetMethod().Name, outPath);
                                }
                            }
                            else
                            {
                                log.WarnFormat ("{0} could not write to {1}",new StackFrame().GetMethod().Name, FendaDorConfig.Settings.OverrideWorkingFolderForEditView);
                            }
                        }
                        else
                        {
                            log.WarnFormat ("{0} folder does not exist {1}",new StackFrame().GetMethod().Name, FendaDorConfig.Settings.OverrideWorkingFolderForEditView);
                        }
                    }
                    if (!bUseAlt)
                    {
                        outPath  = Path.Combine(GetChannelOrCircleFolder(channelID), subFolder);
                        Paths.EnsureFolderExists(outPath);
                    }
                }
                catch (Exception ex)
                {
                    // just in case
                    outPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    EH.StdLogException(log, ex);
                }

                return outPath;
            }

            /// <summary>
            /// Writes the dropped base64 content to a temp file, adds it as a revision and deletes
            /// the temp file.
            /// </summary>
            public dtoResult AddNewRevisionFromBase64(string channelID, FileDragDropInfo dragDropInfo, string baseFmapID, string checkinComment)
            {
                dtoResult ret = new dtoResult();

                string tempFile = GetTempFileFromBase64(dragDropInfo);
                ret             = AddNewRevision(channelID, tempFile, baseFmapID, checkinComment);
                Paths.SafeDelete(tempFile);

                return ret;
            }

            /// <summary>
            /// Adds a new revision of an existing file through the file map manager. On success it
            /// sends FileNewRevision with details of the new revision, whose FMAP ID comes back in
            /// StringData1.
            /// </summary>
            public dtoResult AddNewRevision(string channelID, string newRevisionFullPath, string baseFmapID, string checkinComment)
            {
                dtoResult ret = new dtoResult();
                FileRecord frec = GetGlobalFileRecordFromFMAP(baseFmapID);
                if (frec != null)
                {
                    ret = FileMapManager.AddNewRevision(channelID, newRevisionFullPath, baseFmapID, checkinComment);
                    if (ret.Result)
                    {
                        string newerFmapID = ret.StringData1;
                        FileRecord newerFrec = GetGlobalFileRecordFromFMAP(newerFmapID);
                        string fileDetailsJson = FileDetailsForMessage.FileDetailsJson(newerFrec);
                        SaveMessageSendEncrypted(MessageTypes.FileNewRevision, 
                                                 MessageSubTypes.APresentationIsNotNeeded,
                                                 string.Empty, 
                                                 channelID, 
                                                 string.Empty, 
                                                 string.Empty, 
                                                 string.Empty, 
                                                 fileDetailsJson);
                    }
                }
                else
                {
                    Logging.LogSetErrorMessage(log, ret, "Could not find the entry for file {0}", baseFmapID);
                }

                return ret;
            }
                
            /// <summary>
            /// With no FMAP ID, the call adds new files from multiFileInfo. With one, and while
            /// nobody has the file locked, it updates the file's description and keywords. The file
            /// is renamed first when the name from prepareFileName differs, ignoring case.
            /// </summary>
            public dtoResult AddUpdateFileAndMetadata(FileMetadata metadata, SavedMultipleFileAddEntry multiFileInfo, string channelID)
            {
                dtoResult ret = new dtoResult();

                try
                {
                    log.InfoFormat ("{0} metadata {1}",  new StackFrame().GetMethod().Name, metadata);
                    //files uploading length could be zero
                    if (metadata.FmapID.IsNullEmpty())
                    {
                        AddUpdateProcessMultipleFileAddEntries(metadata, multiFileInfo, channelID, ret);
                    }
                    else
                    {
                        string newFile = prepareFileName(metadata);
                        FileRecord frec = GetGlobalFileRecordFromFMAP(metadata.FmapID);
                        if (frec != null)
                        {
                            string oldFile = frec.FileName;
                            // An empty name from GetLockedByUsername means nobody has the file
                            // locked.
                            if (FileMapManager.GetLockedByUsername(frec).IsNullEmpty())
                            {
                                //change name on disk
                                if (oldFile.EqualsInsensitive(newFile))
                                {
                                    FileMetadataUpdateCloud(channelID, metadata, frec);
                                    FileMapManager.DoFileSyncSoon();
                                    ret.Result = true;
                                }
                                else
                                {
                                    // Metadata are updated only after a successful rename, keyed
                                    // by the original record's base revision.
                                    ret = FileMapManager.RenameCircleFile(frec, newFile);
                                    if (ret.Result)
                                    {
                                        var newRec = (FileRecord)(ret.ObjectData1);
                                        var newFmapID = newRec.FmapID;
                                        FileMetadataUpdateCloud(channelID, metadata, frec);
                                        FileMapManager.DoFileSyncSoon();
                                    }
                                }
                            }
                            else
                            {
                                ret.Result = false;
                                ret.MessageText = string.Format("Unable to modify file '{0}' because user '{1}' has locked the file for editing.",
                                                    frec.FileName, FileMapManager.GetLockedByUsername(frec));
                            }
                        }
                        else
                        {
                            Logging.LogSetErrorMessage(log, ret, "Could not find entry for file {0}", metadata.FmapID);
                        }
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => metadata), EH.Kv( () => channelID));
                }

                return ret;
            }

            /// <summary>
            /// Adds files from full paths first, then from drag-and-drop data, using one metadata
            /// object for all. dto.Result starts true, so no files at all counts as success. The
            /// first failure in each list stops that list.
            /// </summary>
            private void AddUpdateProcessMultipleFileAddEntries(FileMetadata metadata, SavedMultipleFileAddEntry multiFileInfo, string channelID, dtoResult dto)
            {
                try
                {
                    // save full-path strings for the fmap paths so that for each one we can just
                    // update the fileFullPath metadata and run it through here multiple times
                    dto.Result               = true;
                    foreach (var fileFullPath in multiFileInfo.FilesFullPath) // JS format metadataAll.files.FilesUri
                    {
                        metadata.FileFullPath = fileFullPath;
                        // If we have multiple files, base the filename from each absolute FilesPath
                        if (multiFileInfo.FilesFullPath.Count > 1)
                        {
                            // With several files each keeps its own name; a single file takes the
                            // name entered in the metadata.
                            metadata.FileNameOnly        = Path.GetFileName(fileFullPath);
                            metadata.FileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileFullPath);
                        }

                        AddNewFile(metadata, channelID, dto);
                        if (!dto.Result)
                        {
                            log.WarnFormat ("{0} failed AddNewFile for {1}",new StackFrame().GetMethod().Name, fileFullPath  );
                            break;
                        }
                    }

                    foreach (var itemInfoForFile in multiFileInfo.FilesDragDropInfo) // JS format metadataAll.files
                    {
                        string dragDropTempFile = GetTempFileFromBase64(itemInfoForFile);

                        metadata.FileFullPath = dragDropTempFile;
                        // If we have multiple files, base the filename from each absolute FilesPath
                        if (multiFileInfo.FilesDragDropInfo.Count > 1)
                        {
                            metadata.FileNameOnly = Path.GetFileName(dragDropTempFile);
                            metadata.FileNameWithoutExtension = Path.GetFileNameWithoutExtension(dragDropTempFile);
                        }

                        AddNewFile(metadata, channelID, dto);
                        // The temp file is deleted right after adding, whether the add worked or
                        // not.
                        Paths.SafeDelete(dragDropTempFile);
                        if (!dto.Result)
                        {
                            log.WarnFormat ("{0} failed AddNewFile for {1}", new StackFrame().GetMethod().Name, metadata.FileNameOnly );
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    dto.Result       = false;
                    dto.MessageText  = string.Format("There was a problem adding the files: {0}", ex.Message);
                    EH.StdLogException(log, ex);
                }
            }

            /// <summary>
            /// Writes a drag-and-drop payload into the circle temp folder under the dropped file
            /// name and returns that path. Returns an empty string when the name resolves outside
            /// the folder, an old file there cannot be deleted, or decoding fails.
            /// </summary>
            private string GetTempFileFromBase64(FileDragDropInfo dragDropInfo)
            {
                string tempFile = string.Empty;

                try
                {
                    string tempFolder   = GetPublicCircleTempFolder();
                    string tempFilePath = Path.Combine(tempFolder, dragDropInfo.DragDropFileName);

                    if (!IsPathInsideFolder(tempFolder, tempFilePath))
                    {
                        log.WarnFormat ("{0} rejected drag-drop file name that resolves outside the temp folder: {1}", new StackFrame().GetMethod().Name, dragDropInfo.DragDropFileName);
                    }
                    else if (Paths.SafeDelete(tempFilePath))
                    {
                        byte[] bytes = new byte[0];
                        // A DragDropSize of zero or less writes an empty file without decoding.
                        if (dragDropInfo.DragDropSize > 0)
                        {
                            bytes = Convert.FromBase64String(dragDropInfo.DragDropBase64);
                        }
                        
                        using (Stream stream = new MemoryStream(bytes))
                        {
                            using (var fileStream = new FileStream(tempFilePath, FileMode.Create))
                            {
                                stream.CopyTo(fileStream);
                            }
                        }

                        tempFile = tempFilePath;
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, EH.Kv( () => dragDropInfo.NullSafeToString()));
                }


                return tempFile;
            }

            /// <summary>
            /// True when the resolved path lies under the resolved folder. The appended separator
            /// stops a sibling such as temp2 from matching temp, and the ordinal comparison is
            /// case-sensitive. Example: folder C:\a\temp with name ..\x resolves to C:\a\x, which
            /// does not start with C:\a\temp\, so false.
            /// </summary>
            private static bool IsPathInsideFolder(string folder, string path)
            {
                string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full     = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.Ordinal);
            }

            /// <summary>
            /// Stores one file in the topic through StoredPrivateFile. When a record results, its
            /// metadata are saved, FileAdd is announced with the file details and a sync is
            /// requested.
            /// </summary>
            private void AddNewFile(FileMetadata metadata, string channelID, dtoResult ret)
            {
                string fileFullPath         = metadata.FileFullPath;
                string ext = Path.GetExtension(fileFullPath);
                // The name is the user's name plus the source file's extension:
                // FileNameWithoutExtension Plan and source abc.pdf give Plan.pdf.
                string fileName             = metadata.FileNameWithoutExtension + ext;
                var fmapID              = FileMapManager.StoredPrivateFile(fileName, fileFullPath, channelID, true, true, true, true, true);

                log.InfoFormat ("{0} added file '{1}' with fmapid {2}", new StackFrame().GetMethod().Name, fileName, fmapID);

                //NOTE: we must send file changed message if metadata was changed
                string fileNameInTopic      = Path.Combine(GetChannelOrCircleFolder(channelID), fileName);

                // An empty FMAP ID means the file was not stored, and the error message goes into
                // ret.
                if (!fmapID.IsNullEmpty())
                {
                    FileRecord frec = GetGlobalFileRecordFromFMAP(fmapID);
                    if (frec != null)
                    {
                        FileMetadataUpdateCloud(channelID, metadata, frec);

                        string fileDetailsJson = FileDetailsForMessage.FileDetailsJson(frec);
                        SaveMessageSendEncrypted(MessageTypes.FileAdd, 
                                                 MessageSubTypes.APresentationIsNotNeeded,
                                                 string.Empty, 
                                                 channelID, 
                                                 string.Empty, 
                                                 frec.FmapID, 
                                                 string.Empty, 
                                                 fileDetailsJson);

                        FileMapManager.DoFileSyncSoon();
                        ret.Result = true;
                    }
                    else
                    {
                        log.WarnFormat ("{0} the FileRecord could not be found: {1}", new StackFrame().GetMethod().Name, fmapID);
                    }
                }
                else
                {
                    Logging.LogSetErrorMessage(log, ret, "Unable to copy file: {0}", fileFullPath);
                    EH.StdLog("Failed copying new file", log, 70000, null, true, null, EH.Kv( () => fileFullPath), EH.Kv( () => fileNameInTopic));
                }
            }

            /// <summary>
            /// Example: Plan with FileNameOnly old.docx gives Plan.docx; with FileNameOnly README,
            /// which has no extension, it gives Plan.
            /// </summary>
            public string prepareFileName(FileMetadata metadata)
            {
                string fileName = metadata.FileNameWithoutExtension;
                string ext = Path.GetExtension(metadata.FileNameOnly);
                if (!ext.IsNullEmpty())
                {
                    fileName = metadata.FileNameWithoutExtension + ext;
                }

                return fileName;
            }

            /// <summary>
            /// Adds a file from bytes. Names resolving outside the topic folder are refused. The
            /// bytes go to a circle temp file, which is stored under the given name; then metadata
            /// are saved, FileAdd is announced and a sync is requested. Result stays false when no
            /// record comes back.
            /// </summary>
            public dtoResult AddFileBase64(FileMetadata metadata, byte[] fileByte, string channelID)
            {
                dtoResult ret = new dtoResult();

                try
                {
                    using (Stream stream = new MemoryStream(fileByte))
                    {
                        string fileNameWithExt = metadata.FileNameOnly;                    
                        string topicFolder = GetChannelOrCircleFolder(channelID);
                        string fileName = Path.Combine(topicFolder, fileNameWithExt);

                        if (!IsPathInsideFolder(topicFolder, fileName))
                        {
                            Logging.LogSetErrorMessage(log, ret, "Invalid file name: {0}", fileNameWithExt);
                            return ret;
                        }

                        string fmapID;
                        // Disposed once StoredPrivateFile has read it.
                        using (CircleTempfile plainFile = new CircleTempfile(this))
                        {
                            using (var fileStream = new FileStream(plainFile.FilePath, FileMode.Create))
                            {
                                stream.CopyTo(fileStream);
                            }

                            // stored encrypted, as the file map records it
                            fmapID = FileMapManager.StoredPrivateFile(fileNameWithExt, plainFile.FilePath, channelID, true, true, true, true, true);
                        }

                        FileRecord frec = GetGlobalFileRecordFromFMAP(fmapID);
                        if (frec != null)
                        {
                            FileMetadataUpdateCloud(channelID, metadata, frec);

                            string fileDetailsJson = FileDetailsForMessage.FileDetailsJson(frec);
                            SaveMessageSendEncrypted(MessageTypes.FileAdd, 
                                                     MessageSubTypes.APresentationIsNotNeeded,
                                                     string.Empty, 
                                                     channelID, 
                                                     string.Empty, 
                                                     frec.FmapID, 
                                                     string.Empty, 
                                                     fileDetailsJson);

                            FileMapManager.DoFileSyncSoon();
                            ret.Result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ret.MessageText  = ex.Message;
                    EH.StdLogException(log, ex);
                }

                return ret;
            }

            private void FileMetadataUpdateCloud(string channelID, FileMetadata metadata, FileRecord fileRec)
            {
                try
                {
                    SharedFileDetails fileDetails = new SharedFileDetails();
                    fileDetails.FmapBaseRevisionID = fileRec.GetBaseRevisionID();
                    fileDetails.Description        = metadata.Description;
                    // Keywords arrive as one comma-separated string and are stored as a list.
                    fileDetails.Keywords           = metadata.Keywords.CsvSimpleGetStringList();

                    SoMgr.SCU_AddUpdateSharedFileDetails(channelID, fileDetails);
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex);
                }
            }

            /// <summary>
            /// Null when the FMAP ID is unknown. Description and keywords are filled in from shared
            /// settings using the base revision ID.
            /// </summary>
            public FileMetadata GetFileMetadata(string fmapID)
            {
                FileMetadata fMetadata = null;

                FileRecord fileRec = GetGlobalFileRecordFromFMAP(fmapID);
                if (fileRec != null)
                {
                    fMetadata = new FileMetadata();
                    fMetadata.FmapID                  = fmapID;
                    fMetadata.FileNameOnly            = fileRec.FileName;
                    fMetadata.FileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileRec.FileName);
                    SoMgr.GetSharedFileMetadata(fileRec.TopicID, fileRec.GetBaseRevisionID(), ref fMetadata);
                }

                return fMetadata;
            }
            #endregion
            #endregion
#endregion
    }
}
