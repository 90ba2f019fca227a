/*
 * Acts as the client's single coordinator: it creates the user's RSA key pair, loads the
 * configured groups into a map of hosts, runs background services, and stops or pauses everything
 * again. The static Bootstrap starts key generation on a task when a key file is missing. StartUp
 * then calls BootstrapFollowup, which waits for those keys and writes them to files, so Bootstrap
 * must run first. After that, groups load on a worker thread while background tasks and the UDP
 * sender start. Settings changes happen under a named mutex and are followed by a save. The host
 * map is guarded by its own lock while hosts are built, and by a smaller entry lock for single
 * reads and writes.
 */
using MessagesPCL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;

#pragma warning disable CSE0003

namespace PAClientShared
{
    public class ClientShared
    {
        /// <summary>
        /// Created the first time the log property is read, then reused for every later call.
        /// </summary>
        private static IPALog m_log = null;
        private static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger(""
                        + ""
                        );
                }

                return m_log;
            }
        }

        private object syncRoot = new object();
        /// <summary>
        /// Bootstrap's key task calls GenerateRSAKeys on this handler. It must therefore be set
        /// before Bootstrap runs whenever a key file is missing.
        /// </summary>
        public IPlatformSpecific PlatformSpecificHandler = null;
        public event EventHandler OnRejoinFileSyncStart;
        /// <summary>
        /// The event args are null, and the null-conditional call makes this a no-op when nothing
        /// is subscribed.
        /// </summary>
        internal void RaiseOnRejoinFileSyncStart(object sender)
        {
            OnRejoinFileSyncStart?.Invoke(sender, null);
        }
        public event EventHandler OnReleaseChannelUpdated;
        /// <summary>
        /// Set in UTC once, when the type is first initialized.
        /// </summary>
        public static DateTime ClientStarted = DateTime.UtcNow;

        public event EventHandler OnNewNonCircleMessage;

        public LocalMobileDeviceCache MobileDeviceCache = new LocalMobileDeviceCache();
        public ImageRelated ImageRelated = new ImageRelated();
        public ClientBackgroundTasks m_clientBackgroundTasks = new ClientBackgroundTasks();
        /// <summary>
        /// Returns the list owned by the background tasks' out-of-circle messaging itself, so
        /// changes made through it affect that component.
        /// </summary>
        public List<OutOfCircleMessage> NonCircleMessages
        {
            get { return m_clientBackgroundTasks.m_outOfCircleMessaging.NonCircleMessages; }
        }

        public const int MS_WAIT_ON_CIRCLE_REMOVE = 10000;
        /// <summary>
        /// Built eagerly at type initialization. The private constructor below makes Instance the
        /// only way to reach it.
        /// </summary>
        private static ClientShared _instance = new ClientShared();  // a singleton
        /// <summary>
        /// Shutdown sets this flag. The group loading loop, SleepSafe and WaitForJoinResponse poll
        /// it so they can stop early.
        /// </summary>
        public static bool ShuttingDown = false;

        /// <summary>
        /// Hand-off between Bootstrap's key task and BootstrapFollowup: empty means the keys are
        /// not generated yet. Once they are written to files, both fields are overwritten with
        /// placeholder text.
        /// </summary>
        private static string m_publicKey = "";
        private static string m_privateKey = "";
        public static Random RandomGenerator = new Random();

        private ClientShared() { }  // singleton therefore force use of property Instance


        public static ClientShared Instance { get { return _instance; } }

        public UdpTextSender UdpSenderSingleton
        {
            get { return UdpTextSender.Instance; }
        }

        public event EventHandler OnNewFendaDor;

        public static event EventHandler OnStartupEvent;
        /// <summary>
        /// The sender is null, and Details defaults to an empty string when not supplied.
        /// </summary>
        private static void PostStartupEvent(StartupEvents status, string details = "")
        {
            if (OnStartupEvent != null)
                OnStartupEvent(null, new StartupEventArgs() { Status = status, Details = details });
        }

        /// <summary>
        /// Null until StartUp creates it, so GetFendadorHostByID must not be called before StartUp.
        /// Keys are group IDs compared case-insensitively with the current culture, so "AbC" and
        /// "abc" find the same host.
        /// </summary>
        private Dictionary<string, FendaDorHost> m_fendaDors;
        /// <summary>
        /// Returns the live dictionary rather than a copy, so callers see hosts that the worker
        /// thread adds while loading.
        /// </summary>
        public Dictionary<string, FendaDorHost> FendaDors { get { return m_fendaDors; } }
        // Taken only around one read or write of m_fendaDors. The load holds m_fendaDors itself
        // while it builds a host, and a host being built looks hosts up from other threads.
        private readonly object m_fendaDorsEntryLock = new object();


        /// <summary>
        /// These Type fields are turned into new objects with Activator.CreateInstance each time
        /// they are used, so each type needs a public parameterless constructor.
        /// </summary>
        private Type m_fileSyncerType;
        private Type m_msgPushPopperType;
        public IPAWebService m_webService;
        /// <summary>
        /// Cast to IProtectData in BootstrapFollowup.
        /// </summary>
        private Type m_protectData;
        /// <summary>
        /// Cast to IDeviceDependant in ValidateInvokeRequired.
        /// </summary>
        private Type m_deviceDependant;
        public Type ProtectDataType { get { return m_protectData; } }
        public Type DeviceDependant { get { return m_deviceDependant; } }

        /// <summary>
        /// Keeps the injected types and web service, then performs startup steps whose order
        /// matters: key files first, then the search index, the host map, the device ID and group
        /// loading.
        /// </summary>
        public void StartUp(Type FileSyncer, Type MsgPushPoper, IPAWebService CloudService, Type protectData, Type deviceDependant)
        {
            using (var ML = MethodLoggerX.Log(""))
            {
                m_fileSyncerType = FileSyncer;
                m_msgPushPopperType = MsgPushPoper;
                m_protectData = protectData;
                m_deviceDependant = deviceDependant;

                m_webService = CloudService;

                // When a key file is missing, this blocks until Bootstrap's task has filled both
                // key fields, so the rest of StartUp waits for key generation.
                BootstrapFollowup();

                PostStartupEvent(StartupEvents.SettingUpSearchEngine);
                // The search index is prepared before any group loads, since group loading is
                // started a few lines below.
                PaSearchGlobal.Instance.LuceneIndex.LuceneIndexerStartupPreCircleLoad();

                // Until this line runs, Sleep, Wakeup and Shutdown skip the host map, because they
                // check it for null.
                m_fendaDors = new Dictionary<string, FendaDorHost>(StringComparer.CurrentCultureIgnoreCase);

                // Runs before groups load, so a device profile ID already exists by the time the
                // hosts are built.
                EnsureDeviceProfileId();

                PostStartupEvent(StartupEvents.LoadingCircles);
                // Groups load on a worker thread, so StartUp returns before loading finishes.
                // Until then, FendaDors may be empty or only partly filled.
                Task.Factory.StartNew(() => 
                {
                    LoadCirclesFromConfiguration(false);

                    PostStartupEvent(StartupEvents.LoadingCirclesComplete);
                });

                // Background tasks start while groups may still be loading. Code they run cannot
                // assume FendaDors is complete.
                m_clientBackgroundTasks.Start();

                UdpTextSender.Instance.Start();
            }
        }

        /// <summary>
        /// Deep-clones the per-device replication map while holding the settings mutex, so the
        /// caller can read the copy without holding the lock. If anything throws, the error is
        /// logged and an empty case-insensitive dictionary is returned instead.
        /// </summary>
        public Dictionary<string, FileReplicationDeviceInfo> ReplicationBehaviorGetLockSafeCopy()
        {
            Dictionary<string, FileReplicationDeviceInfo> ret = new Dictionary<string, FileReplicationDeviceInfo>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                using (var mutex = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                {
                    ret = (Dictionary<string, FileReplicationDeviceInfo>)FendaDorConfig.Settings.FileReplicationBehaviorThisDevice.DeepClone();
                }
            }
            catch (Exception e) { EH.StdLogException(log, e); }

            return ret;
        }

        /// <summary>
        /// Records how one object replicates on this device, using a key built from the group ID
        /// and object ID. It reuses an existing entry or creates a new one, saves the settings, and
        /// then, for FileMap objects only, tells that group's FileMapManager. All of this runs
        /// while holding the settings mutex.
        /// </summary>
        public void ReplicationBehaviorUpdate(string appId, string objectId, PaObjectType objType, FileReplicateBehavior replBehavior)
        {
            try
            {
                log.InfoFormat("{0} is updating keep on device to {1}  for objectId {2}", new System.Diagnostics.StackFrame().GetMethod().Name, replBehavior, objectId);

                using (var mutex = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                {
                    // Creates the map on first use, with case-insensitive keys like the copy made
                    // above.
                    if (FendaDorConfig.Settings.FileReplicationBehaviorThisDevice == null)
                        FendaDorConfig.Settings.FileReplicationBehaviorThisDevice = new Dictionary<string, FileReplicationDeviceInfo>(StringComparer.CurrentCultureIgnoreCase);

                    string CircleIDPlusObjectID = FileReplicationDeviceInfo.GetKeyCirclePlusId(appId, objectId);
                    FileReplicationDeviceInfo fileReplData = null;
                    
                    if (!FendaDorConfig.Settings.FileReplicationBehaviorThisDevice.TryGetValue(CircleIDPlusObjectID, out fileReplData))
                    {
                        fileReplData = new FileReplicationDeviceInfo();
                        fileReplData.AppId = appId;
                        fileReplData.ObjectId = objectId;
                    }

                    // This can only be true when an entry that already exists under this key
                    // carries different IDs. The mismatch is logged and the entry is still
                    // overwritten with the new values.
                    if (fileReplData.AppId != appId || fileReplData.ObjectId != objectId)
                    {
                        EH.StdLog("Logic error, appId and ObjectId mismatch", log, 70000, null, true, null, 
                            ReflectionHelper.PrintNameVal(() => objType),
                            ReflectionHelper.PrintNameVal(() => replBehavior),
                            ReflectionHelper.PrintNameVal(() => objectId),
                            ReflectionHelper.PrintNameVal(() => appId));
                    }
                    fileReplData.FileReplicationBehavior = replBehavior;
                    fileReplData.ObjectType = objType;

                    // Stores the entry under the combined key whether it is new or existing, then
                    // saves the whole settings object.
                    FendaDorConfig.Settings.FileReplicationBehaviorThisDevice[CircleIDPlusObjectID] = fileReplData;
                    FendaDorConfig.Settings.Save();

                    // Both calls act only when objType is FileMap and a host is found for appId.
                    // The cache is invalidated and a sync is scheduled before the new behaviour is
                    // pushed to the FileMapManager.
                    ReplicationBehaviorInvalidateCache(appId, objectId, objType);
                    ReplicationBehaviorUpdateFileMapManager(appId, objectId, objType, replBehavior);
                }
            }
            catch (Exception e) { EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => objectId), ReflectionHelper.PrintNameVal(() => replBehavior), ReflectionHelper.PrintNameVal(() => objType), ReflectionHelper.PrintNameVal(() => appId)); }
        }

        private void ReplicationBehaviorUpdateFileMapManager(string appId, string objectId, PaObjectType objType, FileReplicateBehavior replBehavior)
        {
            if (objType == PaObjectType.FileMap)
            {
                // Returns null and logs a warning when no host exists, in which case the
                // null-conditional call skips the update.
                var fendadorHost = ClientShared.Instance.GetFendadorHostByID(appId);
                fendadorHost?.FileMapManager.UpdateReplicationBehavior(objectId, replBehavior);
            }
        }

        private static void ReplicationBehaviorInvalidateCache(string appId, string objectId, PaObjectType objType)
        {
            if (objType == PaObjectType.FileMap)
            {
                FendaDorHost fendadorHost = ClientShared.Instance.GetFendadorHostByID(appId);
                if (fendadorHost != null)
                {
                    fendadorHost.FileMapManager.InvalidateFileMapManagerCacheForFmapId(objectId);
                    fendadorHost.FileMapManager.DoFileSyncSoon();
                }
            }
        }

        /// <summary>
        /// Creates a GUID only when no ID is stored yet, so each later start keeps the same device
        /// profile ID.
        /// </summary>
        private void EnsureDeviceProfileId()
        {
            try
            {
                using (var mutex = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                {
                    if (FendaDorConfig.Settings.DeviceProfileID.IsNullEmpty())
                    {
                        FendaDorConfig.Settings.DeviceProfileID = Guid.NewGuid().ToString();
                        FendaDorConfig.Settings.Save();
                    }
                }
            }
            catch (Exception e) { EH.StdLogException(log, e); }
        }

        /// <summary>
        /// Must run before StartUp. It resets both key fields to empty and, if either key file is
        /// missing, generates a new pair on a background task. When both files exist, the fields
        /// stay empty, and BootstrapFollowup does not wait because it checks the same two files.
        /// </summary>
        public static void Bootstrap()
        {
            using (var ml = MethodLoggerX.Log(""))
            {
                try
                {                    
                    PostStartupEvent(StartupEvents.CreatingRSA);
                    log.InfoFormat("{0} executing.", new System.Diagnostics.StackFrame().GetMethod().Name);

                    // The protobuf serializer is prepared before any other startup step.
                    RobustFileReaderWriter.PrimeProtobufSerializer();

                    MigrateDevAppSpace();
                    string PublicFile = FendaDorConfig.DataFile("User.pub"); //If you don't have both, you probably don't have either.
                    string ProtectedPrivFile = FendaDorConfig.DataFile("User.pvk");
                    m_publicKey = string.Empty;
                    m_privateKey = string.Empty;

                    if (!System.IO.File.Exists(PublicFile) || !System.IO.File.Exists(ProtectedPrivFile))
                    {
                        log.InfoFormat("{0} private/public file does not exist, starting task to create them", new System.Diagnostics.StackFrame().GetMethod().Name);
                        Task.Factory.StartNew(() =>
                        {
                            log.Info("Task to create task started");
                            // C# interns string literals, so this lock and the one in
                            // BootstrapFollowup lock on the same object. That keeps key generation
                            // and the key file writes from overlapping.
                            lock ("User.pvk") //See other sync with PrivateKeyFile
                            {
                                try
                                {
                                    log.Info("Before RSACryptoServiceProvider create");

                                    // BootstrapFollowup stops waiting only once both out strings
                                    // are non-empty.
                                    if (!ClientShared.Instance.PlatformSpecificHandler.GenerateRSAKeys(out m_privateKey, out m_publicKey))
                                        log.Error("ERROR MAKING RSA KEYS!  THIS SHOULD NEVER HAPPEN!");

                                    log.InfoFormat("Created RSACryptoServiceProvider pub/private key. privkeylength:{0}  public key:{1}", m_privateKey.Length, m_publicKey);
                                }
                                catch (Exception e)
                                {
                                    EH.StdLogException(log, e);
                                }
                            }
                            // This event is posted after the lock is released, even when key
                            // generation threw.
                            PostStartupEvent(StartupEvents.RSAKeysCreated);
                        });
                    }                    
                }
                catch (Exception e)
                {
                    EH.StdLogException(log, e);
                }
            }
        }

        /// <summary>
        /// When an "AppSpaces\Dev" folder exists, the whole AppSpaces folder is renamed.
        /// Directory.Move throws if the target already exists; here that is caught and logged.
        /// </summary>
        private static void MigrateDevAppSpace()
        {
            try
            {
                if (Directory.Exists(Path.Combine(FendaDorConfig.BaseFolder, "AppSpaces\\Dev")))
                {
                    Directory.Move(Path.Combine(FendaDorConfig.BaseFolder, "AppSpaces"), Path.Combine(FendaDorConfig.BaseFolder, "AppSpaces-DEPRECATED"));
                }
            }
            catch (Exception e) { EH.StdLogException(log, e); }
        }


        /// <summary>
        /// Completes what Bootstrap started. It polls every 100 ms until both keys exist, with no
        /// time limit, and then writes them under the shared lock. Any exception is logged, and
        /// StartUp carries on.
        /// </summary>
        private void BootstrapFollowup()
        {
            try
            {
                log.InfoFormat("{0} executing.", new System.Diagnostics.StackFrame().GetMethod().Name);
                string PublicFile = FendaDorConfig.DataFile("User.pub"); //If you don't have both, you probably don't have either.
                string ProtectedPrivFile = FendaDorConfig.DataFile("User.pvk");

                if (!System.IO.File.Exists(PublicFile) || !System.IO.File.Exists(ProtectedPrivFile))
                {
                    log.InfoFormat("{0} private/public file does not exist", new System.Diagnostics.StackFrame().GetMethod().Name);

                    // Only reached when a key file is missing. Without an earlier Bootstrap call
                    // the fields stay empty, and this loop never ends.
                    while (string.IsNullOrEmpty(m_privateKey) || string.IsNullOrEmpty(m_publicKey))
                        System.Threading.Thread.Sleep(100);

                    lock ("User.pvk") //See other sync with PrivateKeyFile
                    {
                        log.InfoFormat("Writing public key: {0}",m_publicKey);
                        File.WriteAllText(PublicFile, m_publicKey);

                        // The private key's UTF-8 bytes go through a fresh IProtectData instance,
                        // and only the protected bytes reach the disk.
                        byte[] ProtectedKey = ((IProtectData)Activator.CreateInstance(m_protectData)).Protect(UTF8Encoding.UTF8.GetBytes(m_privateKey));
                        log.InfoFormat("Writing protected private key to file, length is {0}", m_privateKey.Length);
                        File.WriteAllBytes(ProtectedPrivFile, ProtectedKey);

                        // From here on, code must read the keys from the files, not from these
                        // fields.
                        m_privateKey = "DO NOT USE!  LOAD FROM THE FILE!";  //Place in case something references it later
                        m_publicKey = "DO NOT USE!  LOAD FROM THE FILE!";
                    }
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
        }


        /// <summary>
        /// Builds a host for each enabled group in the config that is not loaded yet, with the
        /// last-selected group first. Example: config A, B (disabled), C, with C last selected. The
        /// load order is then C, A. C is built with first set to true and followed by a 5-second
        /// wait, then A is built with first set to false.
        /// </summary>
        public void LoadCirclesFromConfiguration(bool newCircleAdded)
        {
            using (var ml = MethodLoggerX.Log(""))
            {
                MigrateClientSettings();

                log.InfoFormat("{0} there are {1} circles in the config to be loaded", new System.Diagnostics.StackFrame().GetMethod().Name, FendaDorConfig.Settings.EffectiveCircleCount());

                var ids = new List<Tuple<string, string, string>>();

                // Disabled groups are skipped entirely and never get a host.
                foreach (ClientCircleConfig info_z4 in FendaDorConfig.Settings.ClientCircleInfo_z4)
                {
                    if (info_z4.CircleDisabled)
                        continue;

                    var idInfo = new Tuple<string, string, string>(info_z4.CircleID, info_z4.MasterID, info_z4.CustomerID);

                    // Moving the last-selected group to the front of the list makes it the host
                    // that gets first set to true.
                    if (info_z4.CircleID.EqualsInsensitiveTrim(FendaDorConfig.Settings.LastSelectedCircle))
                        ids.Insert(0, idInfo);
                    else
                        ids.Add(idInfo);
                }
                
                bool first = true;
                foreach (Tuple<string, string, string> idInfo in ids)
                {
                    // Checked before each group, so a shutdown stops loading partway through.
                    if (ClientShared.ShuttingDown)
                        return;

                    string circleID = idInfo.Item1;
                    string masterID = idInfo.Item2;
                    string customerID = idInfo.Item3;

                    if (circleID.NotNullEmpty() && masterID.NotNullEmpty())
                    {
                        FendaDorHost pah = null;

                        // Locking the map makes the ContainsKey check and the insert one step.
                        // This keeps the StartUp worker and CreateNewHost from building the same
                        // group twice.
                        lock (m_fendaDors)
                        {
                            // A group that is already loaded is skipped before first is cleared.
                            // The next new host is then still treated as the first one.
                            if (m_fendaDors.ContainsKey(circleID))
                                continue;

                            IRemoteFileSystem fileSyncer = (IRemoteFileSystem)Activator.CreateInstance(m_fileSyncerType);
                            IMessagePushPop msgPushPopper = null;

                            // When both roles use the same type, one instance serves as both file
                            // syncer and message push-popper.
                            if (m_fileSyncerType == m_msgPushPopperType)
                                msgPushPopper = (IMessagePushPop)fileSyncer;
                            else
                                msgPushPopper = (IMessagePushPop)Activator.CreateInstance(m_msgPushPopperType);

                            log.InfoFormat("About to new PAH: {0}", circleID);
                            pah = new FendaDorHost(circleID, customerID, fileSyncer, msgPushPopper, m_webService, masterID, false, first, "");
                            log.InfoFormat("DONE new PAH: {0}", circleID);

                            lock (m_fendaDorsEntryLock)
                                m_fendaDors[circleID] = pah;
                        }

                        // This runs outside the lock, so slow replication does not hold up other
                        // callers that need m_fendaDors.
                        pah.ReplicateUserFile("User.pub");

                        if (first)
                        {
                            log.InfoFormat("{0} is waiting {1} seconds to give first circle a chance to fire up", new System.Diagnostics.StackFrame().GetMethod().Name, 5);
                            // SleepSafe returns early if shutdown begins during the wait.
                            ClientShared.SleepSafe(5 * 1000);
                        }
                        // Only cleared after a host is actually built. The empty-ID branch below
                        // leaves it unchanged.
                        first = false;
                    }
                    else
                    {
                        // Entries missing a group ID or master ID are logged and skipped, not
                        // loaded.
                        EH.StdLog("circleID or masterID was empty", log, 60000, null, true, null,
                            ReflectionHelper.PrintNameVal(() => circleID),
                            ReflectionHelper.PrintNameVal(() => masterID));
                    }
                }
            }
        }

        public void RaiseOnNewFendaDor(string circleID, FendaDorHost pah, bool wasRejoin)
        {
            if (OnNewFendaDor != null)
                OnNewFendaDor(this, new NewFendaDorFoundEventArgs() { AppID = circleID, Host = pah, WasRejoin = wasRejoin});
        }

        /**********************************************
        /*
        /* Helpers
        /*
        /*********************************************/
        public static string GetCircleTempFile(string circleID)
        {
            // Uses the group's own temp file name when the host exists, and the app-wide temp name
            // otherwise.
            string sTempFileName = string.Empty;

            FendaDorHost pah = circleID.GetFendadorHostByID();
            if (pah == null)
                sTempFileName = GetAppInternalTempFileName();
            else
                sTempFileName = pah.GetCircleInternalTempFileName();
            return sTempFileName;
        }

        /// <summary>
        /// Returns a path under the base folder's temp folder with a lowercase GUID as its name.
        /// The folder is created, but the file is not. If that fails, Path.GetTempFileName is used,
        /// which creates an empty file in the system temp folder.
        /// </summary>
        public static string GetAppInternalTempFileName()
        {
            string sTempFileName = string.Empty;
            try
            {
                string sTempFolder = GetAppPublicTempFolder();
                sTempFileName = Path.Combine(sTempFolder, Guid.NewGuid().ToString().ToLower());
                
                Paths.EnsureFolderExists(sTempFolder);
            }
            catch(Exception e)
            {
                sTempFileName = Path.GetTempFileName();
                EH.StdLogException(log, e);
            }
            return sTempFileName;
        }

        public static string GetAppPublicTempFolder()
        {
            return Path.Combine(FendaDorConfig.BaseFolder, "temp");
        }

        private void MigrateClientSettings()
        {
        }
        /**********************************************
        /*
        /* Shutdown crap
        /*
        /*********************************************/

        public void Shutdown(Action<string> callbackReportStatus)
        {
            try
            {
                log.InfoFormat("{0} called", new System.Diagnostics.StackFrame().GetMethod().Name);
                ClientShared.ShuttingDown = true;

                InvokeWithDelay(callbackReportStatus, "Stopping notifications");
                NotificationHubGlobal.Instance.Stop();

                InvokeWithDelay(callbackReportStatus, "Stopping invite processor");
                m_clientBackgroundTasks.Stop();

                InvokeWithDelay(callbackReportStatus, "Stopping networking");
                UdpSenderSingleton.Stop();

                if (m_fendaDors != null)
                {
                    InvokeWithDelay(callbackReportStatus, "Stopping circles");
                    lock (m_fendaDors)
                    {
                        // All hosts stop in parallel while the map lock is held, so no host can be
                        // added during the stop.
                        Parallel.ForEach(m_fendaDors, kvp => { kvp.Value.Stop(); });
                    }
                }

                InvokeWithDelay(callbackReportStatus, "Cleaning up resources");
                m_clientBackgroundTasks.PerformShutdownTasks();

                FileMapManagerBandwidthTracker.Instance.Shutdown();

                InvokeWithDelay(callbackReportStatus, "Complete");
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
        }

        /// <summary>
        /// The callback must not be null. A null one throws on the first step, and Shutdown's catch
        /// then logs the error and skips every remaining step.
        /// </summary>
        private void InvokeWithDelay(Action<string> callback, string msg)
        {
            Thread.Sleep(300);
            callback.Invoke(msg);
        }

        /// <summary>
        /// Looks the ID up case-insensitively under the entry lock, so lookups can proceed while
        /// the load holds the map lock. It returns null and logs a warning when the ID is not
        /// found.
        /// </summary>
        public FendaDorHost GetFendadorHostByID(string ID)
        {
            FendaDorHost host = null;
            lock (m_fendaDorsEntryLock)
            {
                FendaDors.TryGetValue(ID, out host);
            }

            if (host == null)
                log.WarnFormat("{0} did not find host {1}", new System.Diagnostics.StackFrame().GetMethod().Name, ID);

            return (FendaDorHost)host;
        }

        /// <summary>
        /// Sleeps in 100 ms slices until ms has passed, and returns false as soon as ShuttingDown
        /// is seen. Example: ms = 250 takes three slices, about 300 ms. Because this is a do-while
        /// loop, ms of zero or less still sleeps one slice and then returns true.
        /// </summary>
        public static bool SleepSafe(int ms)
        {
            bool ret = true;

            DateTime start = DateTime.UtcNow;
            DateTime end;
            TimeSpan span;

            do
            {
                Thread.Sleep(100);
                if(ClientShared.ShuttingDown)
                {
                    ret = false;
                    break;
                }

                end = DateTime.UtcNow;
                span = end.Subtract(start);
            }
            while (span.TotalMilliseconds < ms);
            return ret;
        }
        /// <summary>
        /// Sends the ID and token as JSON through DoWebStuff and deserializes the reply. If
        /// anything throws, the exception message is put into the result instead.
        /// </summary>
        public dtoResult CheckCustomerAuthToken(string custID, string custToken)
        {
            dtoResult dtoRes = new dtoResult();
            try
            {
                dtoCheckCustomerAuthToken dto = new dtoCheckCustomerAuthToken() { customerID = custID, customerAuthToken = custToken };
                dtoRes = JsonConvert.DeserializeObject<dtoResult>(m_webService.DoWebStuff("", JsonConvert.SerializeObject(dto)));
            }
            catch (Exception err)
            {
                EH.StdLogException(log, err);
                dtoRes.MessageText = err.Message;
            }
            return dtoRes;
        }

        /// <summary>
        /// Sends the device ID and contact details as JSON through SendEncryptedMessage to a fixed
        /// recipient ID. Failures are logged and written into the returned result.
        /// </summary>
        public dtoResult RequestCustomerIdAndAuthToken(string name, string email, string org, string note)
        {
            var dtoRes = new dtoResult();
            try
            {
                CustomerCodeRequest ccr = new CustomerCodeRequest() { DeviceID = FendaDorConfig.DeviceProfileID, Name = name, Email = email, Organization = org, Note = note };
                var serialized = JsonConvert.SerializeObject(ccr);

                log.InfoFormat("{0} about to send {1}", new System.Diagnostics.StackFrame().GetMethod().Name, serialized.EscapeJson());
                string rstr = m_webService.SendEncryptedMessage("00000000-0000-0000-0000-000000000001", serialized);
                dtoRes = JsonConvert.DeserializeObject<dtoResult>(rstr);
            }
            catch (Exception err)
            {
                Logging.LogExceptionSetErrorMessage(log, dtoRes, err, "Unable to complete request: {0}", err.Message);
            }
            return dtoRes;
        }


        /// <summary>
        /// Works in two modes. In the save mode, the group is added to the config and the normal
        /// loading path builds it. Otherwise a standalone host is built with the token. Any
        /// exception is logged and null is returned.
        /// </summary>
        public FendaDorHost CreateNewHost(string custID, string custToken, string hostId, bool saveToClientConfigAndLoadFromConfig, string masterID)
        {
            FendaDorHost pah = null;

            try
            {
                IRemoteFileSystem fileSyncer = (IRemoteFileSystem)Activator.CreateInstance(m_fileSyncerType);
                IMessagePushPop msgPushPopper = null;

                if (m_fileSyncerType == m_msgPushPopperType)
                    msgPushPopper = (IMessagePushPop)fileSyncer;
                else
                    msgPushPopper = (IMessagePushPop)Activator.CreateInstance(m_msgPushPopperType);

                // A missing master ID is replaced with a new GUID.
                if (masterID.IsNullEmpty())
                    masterID = Guid.NewGuid().ToString();

                if (saveToClientConfigAndLoadFromConfig)
                {
                    ClientCircleConfig info_z4 = new ClientCircleConfig();
                    info_z4.CircleID = hostId;
                    info_z4.MasterID = masterID;
                    info_z4.CustomerID = custID;
                    info_z4.DateCircleCreatedJoinedUTC = G.TimeFix.UtcNow;
                    info_z4.DeviceInRejoinMode = false;

                    using (var mutex = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                    {
                        // Appended even if the config already holds this group ID. In that case
                        // the reload skips it, and the existing host is returned.
                        FendaDorConfig.Settings.ClientCircleInfo_z4.Add(info_z4);
                        FendaDorConfig.Settings.Save();
                    }

                    // Other groups are already loaded and are skipped without clearing first, so
                    // the new host is built with first set to true. This call therefore blocks for
                    // the 5-second first-host wait.
                    LoadCirclesFromConfiguration(true);
                    // The indexer throws if the reload did not add hostId, for example during
                    // shutdown. The catch below then returns null.
                    lock (m_fendaDorsEntryLock)
                        pah = m_fendaDors[hostId];
                }
                else
                {
                    // This host is built directly with the customer token and is not saved or
                    // added to FendaDors. The caller owns it.
                    pah = new FendaDorHost(hostId, custID, fileSyncer, msgPushPopper, m_webService, masterID, true, false, custToken);
                }
            }
            catch (Exception e)
            {
                pah = null;
                EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => custID), ReflectionHelper.PrintNameVal(() => hostId));
            }
            return pah;
        }

        /// <summary>
        /// Puts every loaded host to sleep while holding the map lock. It does nothing before
        /// StartUp, because the map is still null then.
        /// </summary>
        public void Sleep()
        {
            try
            {
                log.InfoFormat("ClientShared.Sleep");
                if (m_fendaDors == null)
                    return;

                lock (m_fendaDors)
                {
                    foreach (KeyValuePair<string, FendaDorHost> kvp in m_fendaDors)
                    {
                        kvp.Value.GoToSleep();
                    }
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
        }

        /// <summary>
        /// Wakes each host and has it send a Wakeup message carrying this machine's name. The map
        /// lock is held for the whole pass.
        /// </summary>
        public void Wakeup()
        {
            try
            {
                log.InfoFormat("ClientShared.Wakeup");
                if (m_fendaDors == null)
                    return;

                lock (m_fendaDors)
                {
                    foreach (KeyValuePair<string, FendaDorHost> kvp in m_fendaDors)
                    {
                        kvp.Value.Wakeup();
                        kvp.Value.SendMessage(MessageTypes.Wakeup, Environment.MachineName, MessageSubTypes.APresentationIsNotNeeded);
                    }
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
        }



        public static ISynchronizeInvoke ISyncInvoke { get; set; }

        /// <summary>
        /// Returns true when the caller is not on the main thread, using a new IDeviceDependant
        /// each time. If expectedInvokeRequired is given and does not match, the mismatch is
        /// logged. Without DeviceDependant set, a warning is logged and false is returned.
        /// </summary>
        public static bool ValidateInvokeRequired(bool? expectedInvokeRequired = null)
        {
            bool InvokeRequired = false;

            if (Instance != null && Instance.DeviceDependant != null)
            {
                InvokeRequired = !((IDeviceDependant)Activator.CreateInstance(Instance.DeviceDependant)).IsMainThread();

                if (expectedInvokeRequired != null)
                {
                    if (InvokeRequired != expectedInvokeRequired)
                        EH.StdLog("DEV MISTAKE! Caller got unexpected InvokeRequired. Expected was:", log, 70000, null, true, null, expectedInvokeRequired);
                }
            }
            else
            {
                log.Warn("ClientShared.Instance.DeviceDependant not set. Either dev mistake OR this might be a unit test scenario");
            }

            return InvokeRequired;
        }

        /// <summary>
        /// inviteID and authCode must not be null, because Trim runs before the try and a null
        /// would reach the caller. Every path through the try, including the catch, sets UnBlockUI
        /// on the result.
        /// </summary>
        public dtoResult ValidateInvitationAuthCode(string inviteID, string authCode)
        {
            inviteID = inviteID.Trim();
            authCode = authCode.Trim();

            dtoResult drRes = new dtoResult();
            try
            {
                log.InfoFormat("{0} for inviteID {1}", new System.Diagnostics.StackFrame().GetMethod().Name, inviteID);
                string CirclePubKey = m_webService.GetCirclePublicKey(inviteID);

                // A key that does not contain "RSA" is treated as an invite that was not found.
                if (CirclePubKey.Contains("RSA", false))
                {
                    // The auth code is encrypted with the group's public key before it is sent.
                    // The request also carries this device's ID and public key.
                    string sEncryptedAuthCode = EncryptionCore.Encrypt2k(CirclePubKey, authCode);
                    var dr = JsonConvert.DeserializeObject<dtoResult>(m_webService.RequestVerification(inviteID, sEncryptedAuthCode, FendaDorConfig.DeviceProfileID, FendaDorConfig.PublicKey));

                    if (dr.Result)
                    {
                        RequestAuthVerification ravObj = ((JObject)dr.ObjectData1).ToObject<RequestAuthVerification>();

                        // add to local job queue
                        InviteRequestJob newJob = new InviteRequestJob() { InviteID = inviteID, TimeSentUTC = G.TimeFix.UtcNow, RequestAuthVerificationID = ravObj.ID };
                        // Waits up to roughly 20 seconds for the join to resolve. On FAILED,
                        // drRes.MessageText already holds the error text used below.
                        RAVStatusType ret = WaitForJoinResponse(newJob, drRes);
                        // A join still pending is saved as a job in the settings so background
                        // processing can finish it later. It is still reported to the user as
                        // submitted.
                        if(ret == RAVStatusType.PENDING)
                        {
                            using (var mutex = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, true))
                            {
                                FendaDorConfig.Settings.InviteRequestJobs.Add(newJob);
                                FendaDorConfig.Settings.Save();
                            }
                            drRes.Result = true;
                            drRes.MessageText = "The join request has been submitted. Once a peer responds, the join will be complete.";
                            drRes.AlwaysShowMessage = true;
                            log.Info(drRes.MessageText);
                        }
                        else if(ret == RAVStatusType.FAILED)
                        {
                            Logging.LogSetErrorMessage(log, drRes, "There was an error joining the circle. Details:\r\n\r\n{0}", drRes.MessageText);
                        }
                        else if(ret == RAVStatusType.SUCCESS)
                        {
                            drRes.Result = true;
                            drRes.MessageText = "The circle has been joined successfully.";
                            drRes.AlwaysShowMessage = true;

                            // These two fields tell the caller that the join completed and which
                            // group was joined.
                            drRes.StringData1 = "JOINED";
                            drRes.StringData2 = ravObj.CircleID;
                        }
                        else
                        {
                            EH.StdLog("Unexpected RAVStatus", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => inviteID), ReflectionHelper.PrintNameVal(() => ret));
                            drRes.MessageText = "The circle could not be joined.";
                            drRes.AlwaysShowMessage = true;
                        }
                    }
                    else
                    {
                        Logging.LogSetErrorMessage(log, 60000, drRes, "Validation request failed: {0}", dr.MessageText);
                    }
                }
                else
                {
                    log.WarnFormat("{0} circle public key retrieved was not as expected. Invite not found? ==>{1}", new System.Diagnostics.StackFrame().GetMethod().Name, CirclePubKey);
                    Logging.LogSetErrorMessage(log, 60000, drRes, string.Format("The Invitation Code '{0}' was not found.\r\n\r\nAre you sure the code was entered correctly?", inviteID));
                }
            }
            catch (Exception err)
            {
                drRes.MessageText = string.Format("The invitation could no be authenticated. Additional Information: {0} ", err.Message);
                EH.StdLogException(log, err, ReflectionHelper.PrintNameVal(() => inviteID));
            }

            drRes.UnBlockUI = true;

            return drRes;
        }

        /// <summary>
        /// Polls CheckJob until the job succeeds, fails or times out, with a 6-second SleepSafe
        /// between checks. Example: checks at about 0, 6, 12, 18 and 24 seconds; at 24 more than 20
        /// seconds have passed, so the loop returns PENDING. The while condition is checked after
        /// each pass, so at least one check runs even during shutdown.
        /// </summary>
        private RAVStatusType WaitForJoinResponse(InviteRequestJob job, dtoResult dtoRes)
        {
            RAVStatusType ret = RAVStatusType.PENDING;
            DateTime start = G.TimeFix.UtcNow;
            do
            {
                string errMsg = string.Empty;
                ret = ClientShared.Instance.m_clientBackgroundTasks.m_pendingInviteProcessor.CheckJob(job, out errMsg);
                if (ret == RAVStatusType.FAILED)
                {
                    log.WarnFormat("{0} got failed checking job status for {1}", new System.Diagnostics.StackFrame().GetMethod().Name, job.ToString());
                    // Passes the error text back to the caller through the shared result object.
                    dtoRes.MessageText = errMsg;
                    break;  //Exit loop and do nothing        
                }
                else if (ret == RAVStatusType.SUCCESS)
                {
                    log.InfoFormat("{0} got success checking job status for {1}", new System.Diagnostics.StackFrame().GetMethod().Name, job.ToString());
                    break;  //Exit loop and do nothing                            
                }
                else if (ret == RAVStatusType.PENDING)
                {
                    if (G.TimeFix.UtcNow.Subtract(start).TotalSeconds > 20)
                    {
                        log.InfoFormat("{0} timed out waiting for invite to be processed for {1}", new System.Diagnostics.StackFrame().GetMethod().Name, job);
                        break;
                    }
                    else
                    {
                        // If shutdown cuts this wait short, the loop ends and returns
                        // PENDING.
                        SleepSafe(6000);
                    }
                }
                else
                {
                    EH.StdLog("Unexpected RAVStatusType", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => job), ReflectionHelper.PrintNameVal(() => ret));
                    break;
                }

            }
            while (!ClientShared.ShuttingDown);

            log.InfoFormat("{0} is returning {1}", new System.Diagnostics.StackFrame().GetMethod().Name, ret);

            return ret;
        }




    }
}
