/*
 * Reads and writes one JSON-serialized object of type T kept as a cloud blob, using a lease on
 * that blob as an optional lock. The constructors resolve the cloud file name and a local mirror
 * path from the file type and a context ID. DownloadCloudFile can first take the lease, then
 * downloads and deserializes the blob and keeps its raw JSON text. UploadSharedCloudFile
 * serializes a new object and merges it with that kept JSON through the shared schema fixer. It
 * uploads under the lease if one is held, releases the lease, then mirrors the file locally and
 * notifies the host. Because m_gotLease and m_downloadedJSON carry state from download to upload,
 * a locked download should be followed by an upload or by ReleaseLock.
 */
using MessagesPCL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;



#region JSON FUTURE SCHEMA SUPPORT
namespace NorneVio
{
    public class SoLockCloudFile<T>
    {
        /// <summary>
        /// Created lazily by the log property on first use; being a static field of a generic
        /// class, one logger is kept for each distinct T.
        /// </summary>
        static IPALog m_log;
        private static IPALog log
        {
            get
            {
                if (m_log == null)
                    m_log = Logging.GetClassLogger(String.Empty);
                return m_log;
            }
        }

        public string CloudFileName
        {
            get { return m_cloudFileName; }
        }


        public string LocalFileFullPath
        {
            get { return m_LocalFileFullPath; }
        }

        /// <summary>
        /// Stays null when the appFolder/remoteFS constructor is used, so that instance never fires
        /// host events or broadcasts a sync.
        /// </summary>
        FendaDorHost m_host;

        string m_cloudFileName = String.Empty;
        string m_LocalFileFullPath = String.Empty;
        string m_appFolder;
        /// <summary>
        /// Holds the raw text of the last download that deserialized to a non-null object; it stays
        /// empty until then, and upload uses it as the base for merging.
        /// </summary>
        string m_downloadedJSON = String.Empty;

        MessagesPCL.IRemoteFileSystem m_remoteFS;
        /// <summary>
        /// Set only by a successful lease in DownloadCloudFile and cleared only when a release
        /// reports success, so a failed release leaves it true.
        /// </summary>
        bool m_gotLease;

        /// <summary>
        /// A single static instance is shared by every instance with the same T;
        /// UploadSharedCloudFile passes it the earlier downloaded JSON together with the new
        /// serialization before upload.
        /// </summary>
        static JsonFutureSchemaSupport m_jsonFutureSchemaFixer = new JsonFutureSchemaSupport(

            new List<string>{
                "MembersMasterProfileIDs",
                "DeviceAESKeys",
                "PermissionsGranted",
                "UPCS_CustomSchemaProperties",
                "Channels",
                "SecurityACL",
                "FileDetails",
                "AllEntries",
                "ExtendedProperties",
            },
            new List<Tuple<string, string>> 
            {
                new Tuple<string, string>("MemberRoster", "MJS_MasterProfileID"),
                new Tuple<string, string>("InviteRegistry", "InviteID"),
                new Tuple<string, string>("SecurityACEs", "PrincipalID"),
                new Tuple<string, string>("MasterProfileDeviceProfiles", "DeviceProfileID"),
            },
            new List<String>
            {
                "t_", //table seqId indicator
            }
        );


        public SoLockCloudFile(string appFolder, IRemoteFileSystem remoteFS, CloudFileType cloudFileType, string contextID)
        {
            m_remoteFS = remoteFS;
            m_appFolder = appFolder;
            SetMemberPaths(appFolder, cloudFileType, contextID);
        }


        public SoLockCloudFile(FendaDorHost host, CloudFileType cloudFileType, string contextID = "")
        {
            m_host = host;
            m_remoteFS = host.CloudFS;
            m_appFolder = host.GetAppFolder();
            SetMemberPaths(m_appFolder, cloudFileType, contextID);
        }


        /// <summary>
        /// Each case computes the cloud name first, because the local path is derived from it; only
        /// the test file uses a different local path helper. The default case only logs, leaving
        /// both names as String.Empty for later calls.
        /// </summary>
        void SetMemberPaths(string appFolder, CloudFileType cloudFileType, string contextID)
        {
            switch (cloudFileType)
            {
                case CloudFileType.CFT_CIRCLE_SETTINGS:
                    m_cloudFileName = SharedSettingManager.GetSharedSettingsFileName(string.Empty);
                    m_LocalFileFullPath = PaConverters.GetLocalSysFilePathStatic(m_cloudFileName, appFolder);
                    break;

                case CloudFileType.CFT_CHANNEL_SETTINGS:
                    m_cloudFileName = SharedSettingManager.GetSharedSettingsFileName(contextID);
                    m_LocalFileFullPath = PaConverters.GetLocalSysFilePathStatic(m_cloudFileName, appFolder);
                    break;

                case CloudFileType.CFT_MASTER_PROFILE:
                    m_cloudFileName = MasterProfileSettings.GetMasterProfileFileName(contextID);
                    m_LocalFileFullPath = PaConverters.GetLocalSysFilePathStatic(m_cloudFileName, appFolder);
                    break;

                case CloudFileType.CFT_TEST_FILE:
                    m_cloudFileName = FileMapManager.GetTestFileName(contextID);
                    m_LocalFileFullPath = PaConverters.GetTestFileFullPath(m_cloudFileName, appFolder);
                    break;

                case CloudFileType.CFT_MPF_DISMISSALS:
                    m_cloudFileName = NotificationHubSharedDb.GetMasterProfileNTFFileName(contextID);
                    m_LocalFileFullPath = PaConverters.GetLocalSysFilePathStatic(m_cloudFileName, appFolder);
                    break;

                default:
                    EH.StdLog("DEV MISTAKE!! Invalid ctor params", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => contextID), ReflectionHelper.PrintNameVal(() => cloudFileType));
                    break;

            }
        }


        /// <summary>
        /// Returns true only when a file path came back, its text was non-empty and it deserialized
        /// to a non-null T. isMissing is reported separately, so a false result with isMissing
        /// false means a connection, lease or parse failure rather than an absent blob.
        /// </summary>
        public bool DownloadCloudFile(bool obtainLock, out T deserializedObject, out bool isMissing, bool saveLocalFireEvents = false)
        {
            const int LEASE_ACQUIRE_ATTEMPTS = 5;
            const int LEASE_RETRY_INTERVAL = 3;    // 3 seconds

            bool downloadedFile = false;
            deserializedObject = default(T);
            isMissing = false;

            m_gotLease = false;

            try
            {
                ClientShared.ValidateInvokeRequired();

                string downloadedFilePath = null;
                if (obtainLock)
                {
                    MessagesPCL.dtoResult  leaseResult = null;

                    // A successful lease breaks out at once with no sleep. When the blob does not
                    // exist, the first attempt still sleeps 3 s and retries once, and the second
                    // attempt breaks, so a missing blob costs one wait. Five plain failures cost
                    // about 15 s, and shutdown ends the loop early.
                    for (int leaseAttempt = 0;  leaseAttempt < LEASE_ACQUIRE_ATTEMPTS;  leaseAttempt++)
                    {
                        leaseResult = m_remoteFS.GetLease(m_cloudFileName).Result;

                        if (leaseResult.StringData1 == "BLOB_NO_EXIST")
                        {
                            // special case where we know a file is missing for sure without another network call
                            isMissing = true;

                            // This is an easy way to break out of the retry loop, if the blob is missing we know it's not coming back
                            if (leaseAttempt > 0)
                            {
                                break;
                            }
                        }
                        else if (leaseResult.Result)
                            break;
                            
                        log.InfoFormat("{0} failed to get lease (attempt #{1}), isMissing:{2} retrying in a few seconds...{3}", new StackFrame().GetMethod().Name, leaseAttempt + 1, isMissing, m_cloudFileName);
                        ClientShared.SleepSafe(LEASE_RETRY_INTERVAL * 1000);

                        if (ClientShared.ShuttingDown)
                            break;
                    }

					// If every attempt failed, downloadedFilePath stays null and the warning
					// branch below reports it; the download itself happens only under a held
					// lease.
					if ( leaseResult.Result )
					{
						m_gotLease = true;
						downloadedFilePath = m_remoteFS.DownloadFileWithLease(m_cloudFileName).Result.StringData1;
					}
                }
                else
                {
                    // Blocks on Result. A not-found failure returns at once with isMissing true
                    // and skips the null-path warning below; other failures leave the path null.
                    Task<MessagesPCL.dtoResult> getTask = m_remoteFS.DownloadFile(m_cloudFileName, string.Empty);
                    if (getTask.Result.Result)
                    {
						downloadedFilePath =  getTask.Result.StringData1;
                    }
                    else
                    {
                        Exception ex = getTask.Result.ThrownException;
                        if (ex.IsCloudNotFoundException() && ex.IsCloudNotFoundException())
                        {
                            log.InfoFormat("{0} {1} is not available, returning FALSE and ISMISSING=TRUE", new StackFrame().GetMethod().Name, m_cloudFileName);
                            isMissing = true;
                            return false;
                        }
                    }
                }

                // Output?    Might be null if we couldn't connect
                if (downloadedFilePath.IsNullEmpty())
                {
                    log.WarnFormat("{0} got null back, probably can't connect to Azure, file isMissing or failed to obtain lease {1}", new StackFrame().GetMethod().Name, m_cloudFileName);
                }
                else
                {
                    // The downloaded file is a temporary copy, which is deleted after this branch
                    // whether or not it deserialized.
                    string aStr = File.ReadAllText(downloadedFilePath);
                    if (aStr.Length > 0)
                    {
                        deserializedObject = JsonConvert.DeserializeObject<T>(aStr);
                        if (deserializedObject != null)
                        {
                            // Updated only on success, so a failed download keeps the JSON from an
                            // earlier download on this instance.
                            m_downloadedJSON = aStr;
                            downloadedFile = true;

                            if (saveLocalFireEvents)
                            {
                                // Host events fire only when the local copy succeeded and a host
                                // was supplied.
                                if (!Paths.SafeCopy(downloadedFilePath, m_LocalFileFullPath))
                                    log.ErrorFormat("{0} unable to copy downloaded blob to local store {1}", new StackFrame().GetMethod().Name, m_LocalFileFullPath);
                                else
                                    if (m_host != null)
                                        m_host.FireEvents(m_LocalFileFullPath, string.Empty);  // Only raises to UI if paths are to certain folders 
                            }
                        }
                        else
                        {
                            log.WarnFormat("{0} file did not deserialize:\r\n{1}\r\n{2}", new StackFrame().GetMethod().Name, m_cloudFileName, aStr);
                        }
                    }
                    else
                    {
                        log.WarnFormat("{0} file was empty cannot deserialize {1}", new StackFrame().GetMethod().Name, m_cloudFileName);
                    }
                    Paths.SafeDelete(downloadedFilePath);
                }
            }
            catch (Exception ex)
            {
                // A not-found exception is treated as a missing blob rather than an error; the
                // method then returns whatever downloadedFile held when the exception occurred.
                if (ex.IsCloudNotFoundException())
                {
                    log.InfoFormat("{0} {1} MAIN_EX_HANDLER is not available", new StackFrame().GetMethod().Name, m_cloudFileName);
                    isMissing = true;
                }
                else
                {
                    EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => m_cloudFileName));
                }
            }
            return downloadedFile;
        }


        /// <summary>
        /// Frees a lease taken by a locked download when no upload follows. It does nothing when no
        /// lease is held, and it keeps m_gotLease true on a failed release so that a later call can
        /// retry.
        /// </summary>
        internal void ReleaseLock()
        {
            try
            {
                ClientShared.ValidateInvokeRequired();
                if (m_gotLease == true)
                {
                    if (m_remoteFS.ReleaseLease(m_cloudFileName).Result.Result == false)
                    {
                        log.WarnFormat("{0} lease release failed for ->{1}-<", new StackFrame().GetMethod().Name, m_cloudFileName);
                    }
                    else
                    {
                        m_gotLease = false;
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => m_cloudFileName));
            }
        }


        /// <summary>
        /// Returns true only when the remote upload reports success; the sync broadcast, the local
        /// copy and the host events follow only in that case.
        /// </summary>
        public bool UploadSharedCloudFile(object newBlobObject)
        {
            bool success = false;
            string newObjectJson = string.Empty;
            const int MAX_UPLOAD_WAIT_TIMEOUT_MS = 2000;    // It should be noted that this is the time we're willing to wait for the UI thread to upload.
                                                            // Actual upload request to blob system may take much longer.

			try
            {
                ClientShared.ValidateInvokeRequired();

                // The serialized JSON is written to this temp file, which is both uploaded and
                // copied to the local path, so both receive identical bytes.
                using (var sharedCircleTemp = new CircleTempfile(m_appFolder))
				{
                    JsonSerializerSettings serializationSettings = new JsonSerializerSettings();
                    serializationSettings.ContractResolver = SkipTransientPropertiesContractResolver.Instance;   // allow serialization of props like ITransient
                    
                    newObjectJson = JsonConvert.SerializeObject(newBlobObject, Formatting.Indented, serializationSettings);

                    string jsonToUpload = newObjectJson;
                    // The merge runs only after this instance has downloaded the file; without
                    // that, or when the fixer returns false, the plain new serialization is
                    // uploaded.
                    if (!m_downloadedJSON.IsNullEmpty())
                    {
                        object o;
                        if (m_jsonFutureSchemaFixer.RestoreJsonBitsWeDontKnowAbout(m_downloadedJSON, newObjectJson, out o))
                        {
                            jsonToUpload = JsonConvert.SerializeObject(o, Newtonsoft.Json.Formatting.Indented, serializationSettings);
                        }
                    }

                    File.WriteAllText(sharedCircleTemp.FilePath, jsonToUpload);
                    log.InfoFormat("{0} --> {1}", new StackFrame().GetMethod().Name, m_cloudFileName);

                    bool uploadSuccess = false;
                    // With a lease, the upload must go through the lease call, and the lease is
                    // released right after it whether or not the upload succeeded.
                    if (m_gotLease)
                    {
                        Task<dtoResult> uploadAsync = m_remoteFS.UploadFileWithLease(sharedCircleTemp.FilePath, m_cloudFileName);
                        // Wait only bounds how long to wait before logging a warning (2000 / 1000
                        // = 2 s in the message); Result then blocks until the upload finishes, so
                        // a slow upload is not treated as a failure.
                        if (!uploadAsync.Wait(MAX_UPLOAD_WAIT_TIMEOUT_MS))
                        {
                            log.WarnFormat("****** {0} took longer that {1} seconds {2}", new StackFrame().GetMethod().Name, (MAX_UPLOAD_WAIT_TIMEOUT_MS / 1000), m_cloudFileName);
                        }
                        uploadSuccess = uploadAsync.Result.Result;


                        if (m_remoteFS.ReleaseLease(m_cloudFileName).Result.Result == false)
                        {
                            log.WarnFormat("{0} lease release failed for ->{1}-<", new StackFrame().GetMethod().Name, m_cloudFileName);
                        }
                        else
                        {
                            m_gotLease = false;
                        }
                    }
                    else
                    {
                        // Without a lease, a plain upload is used with the same 2 s warning
                        // threshold.
                        Task<bool> uploadAsync = m_remoteFS.UploadFile(sharedCircleTemp.FilePath, m_cloudFileName);
                        if (!uploadAsync.Wait(MAX_UPLOAD_WAIT_TIMEOUT_MS))
                        {
                            log.WarnFormat("****** {0} took longer that {1} seconds {2}", new StackFrame().GetMethod().Name, (MAX_UPLOAD_WAIT_TIMEOUT_MS / 1000), m_cloudFileName);
                        }
                        uploadSuccess = uploadAsync.Result;
                    }

                    string result = string.Empty;

                    if (uploadSuccess)
                    {
                        success = true;
                    }
                    else
                    {
                        log.WarnFormat("{0} failed on {1}", new StackFrame().GetMethod().Name, m_cloudFileName);
                    }

                    log.InfoFormat("{0} completed. Result is {1} {2}  {3}", new StackFrame().GetMethod().Name, success, m_cloudFileName, result);

                    if (success)
                    {
                        // The broadcast goes first, and the local copy follows; the host events
                        // fire only if that copy succeeds.
                        if (m_host != null)
                        {
                            // Tell the other devices to wake up and sync now that we've changed the times
                            m_host.BroadcastFileSyncNow();
                        }

                        if (!Paths.SafeCopy(sharedCircleTemp.FilePath, m_LocalFileFullPath))
                            log.ErrorFormat("{0} unable to copy serialized object file to local store {1}", new StackFrame().GetMethod().Name, m_LocalFileFullPath);
                        else
                            if (m_host != null)
                                m_host.FireEvents(m_LocalFileFullPath, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // The attempted JSON is logged to aid diagnosis; the method returns false unless
                // success had already been set before the exception.
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => m_appFolder),
                                            ReflectionHelper.PrintNameVal(() => newObjectJson),
                                            ReflectionHelper.PrintNameVal(() => m_LocalFileFullPath),
                                            ReflectionHelper.PrintNameVal(() => m_cloudFileName));
            }
            return success;
        }

    }
}
#endregion
