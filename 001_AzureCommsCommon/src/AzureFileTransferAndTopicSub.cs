/*
 * Wraps one circle's Azure blob container, which is reached through a shared access signature
 * (SAS), and a Service Bus topic subscription for one user. It gives file upload, download,
 * listing and blob-lease operations, and lets the user push JSON messages and receive them.
 * Initialize stores the identity and can load the SAS bundle from a local JSON cache or from the
 * circle web service. Each storage call first checks CanConnect and then calls RenewIfNeccessary,
 * which refreshes m_csas when it is near expiry. AzureCommsEnabled, set by Initialize and cleared
 * by Shutdown, gates both CanConnect and incoming message delivery. IMessagePushPop.Initialize
 * must run after the SAS is loaded, because it builds the TopicSub from the topic keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using MessagesPCL;
using System.IO;
using System;
using PAClientShared;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System.Diagnostics;
using System.Linq;

namespace AzureCommsCommon
{
    public partial class AzureFileTransferAndTopicSub : IRemoteFileSystem, IMessagePushPop
    {
		#region PropsAndFields

		/// <summary>
		/// Set by Initialize to the configured cloud website base URI plus the CircleSupport.asmx
		/// path. GetCircleSupport points every new web service client at this value, so it stays
		/// empty until Initialize has run.
		/// </summary>
		public string SERVICEURI = string.Empty;

		private static IPALog m_log;
        /// <summary>
        /// Holds the leases taken by GetLease, keyed by remote file name. DownloadFileWithLease,
        /// UploadFileWithLease and ReleaseLease look them up here. It is created in Initialize.
        /// </summary>
        private BlobLeaseManage m_blobLeaseManager;
        /// <summary>
        /// Receives the cancellation source of each DownloadFile while that download runs, so
        /// CancelActiveDownloads can cancel all of them. Initialize replaces it each time it runs.
        /// </summary>
        private DownloadCancelManager m_downloadCancelManager;

        private IPAWebService m_cs;
        /// <summary>
        /// SAS bundle with the storage container URI, table SAS, topic key name and value, and
        /// expiry. It is filled by LoadSettings or SetCSASFromJoinCircle. While it is null or its
        /// StorageSAS is empty, CanConnect returns false.
        /// </summary>
        private CircleSAS m_csas;
		private string m_appFolder;
        private string m_userID;
        private string m_circleID;
        private string m_customerID;
        private string m_customerAuthToken;
        private TopicSub m_topicSubscription;
        /// <summary>
        /// Minutes before expiry at which the SAS counts as due for renewal. With 180, a SAS that
        /// expires in two hours is renewed on the next storage call.
        /// </summary>
        private int RENEW_THRESHOLD_IN_MIN = 180;

        /// <summary>
        /// Receives the object name and JSON body of messages sent by other users. It is set
        /// through SetNewCloudRealTimeMessageCallback; while it is null, incoming messages are
        /// dropped.
        /// </summary>
        public NewMessage OnMessage;
		/// <summary>
		/// Logger shared by all instances, created on first use.
		/// </summary>
		private static IPALog log
		{
			get
			{
				if (m_log == null)
				{
					m_log = Logging.GetClassLogger("AzureXfer");
				}
				return m_log;
			}
		}


		public string m_publicKey;
		public string m_circlePublicKey;
		public AzureFileTransferAndTopicSub()
		{
			log.InfoFormat("{0} ctor", GetType().Name);
		}
		/// <summary>
		/// Returns false until IMessagePushPop.Initialize has created a subscription. It also
		/// returns false if the subscription's Online getter throws. Assignments to this property
		/// are ignored.
		/// </summary>
		public bool Online
        {
            get 
            {
                if (m_topicSubscription == null)
                    return false;
                
                bool bOnline = false;
                try
                {
					bOnline = m_topicSubscription.Online;
                }
                catch (Exception e) { EH.StdLogException(log, e); }
                return bOnline;
            }
            set{}
        }

        /// <summary>
        /// Does nothing when no topic subscription exists yet.
        /// </summary>
        public void SetPriority(SyncRelated.SyncPriority priority)
        {
            if (m_topicSubscription != null)
                m_topicSubscription.SetPriority(priority);
        }

        /// <summary>
        /// Built from the circle ID and the customer ID. It is passed to the TopicSub constructor,
        /// so the subscription is scoped to this circle.
        /// </summary>
        private string CircleContainerName
        {
            get
            {
                return CircleNaming.GenerateCircleName(m_circleID, m_customerID);
            }
        }
		#endregion

		/// <summary>
		/// Checks three conditions in order and logs the first one that fails under the calling
		/// method's name: comms enabled, SAS bundle present, storage SAS non-empty. Only when all
		/// three pass does it return true.
		/// </summary>
		public bool CanConnect()
        {
            bool bCanConnect = false;

			if (AzureCommsEnabled == false)
			{
				log.WarnFormat("{0} returns FALSE since AzureCommsEnabled is false", new StackFrame().GetMethod().Name);
			}
			else if (m_csas == null)
            {
                log.WarnFormat("{0} FALSE.  m_csas is null", new StackFrame().GetMethod().Name);
            }
            else if (string.IsNullOrEmpty(m_csas.StorageSAS))
            {
                log.WarnFormat("{0} FALSE.  StorageSAS is empty!", new StackFrame().GetMethod().Name);
            }
            else
            {
                bCanConnect = true;
            }

            return bCanConnect;
        }

		/// <summary>
		/// Contains no await, so it completes synchronously. AzureCommsEnabled is set before the
		/// try block, so comms count as enabled even if loading fails. When callEnsureSASKeys is
		/// false, m_csas is not loaded here, and CanConnect stays false until something else
		/// supplies it.
		/// </summary>
		public async Task Initialize(string appFolder, string userID, string circleID, string userPublicKey, string circlePublicKey, string customerID, string customerToken, bool callEnsureSASKeys)
		{
			AzureCommsEnabled = true;
			m_downloadCancelManager = new DownloadCancelManager();
            ElapsedTimer et = new ElapsedTimer("AzureCommsiOS Initialize");
            try
            {
                // Must be assigned before LoadSettings runs, because LoadSettings may call
                // GetCircleSupport, which reads SERVICEURI.
                SERVICEURI = string.Format("{0}/CircleSupport.asmx", FendaDorConfig.CloudWebsiteBaseUri);

                m_blobLeaseManager = new BlobLeaseManage();

                m_appFolder = appFolder;
                m_userID = userID;
                m_circleID = circleID;
                m_customerID = customerID;
                m_customerAuthToken = customerToken;
                m_publicKey = userPublicKey;
                m_circlePublicKey = circlePublicKey;

                //settings must be loaded, sas keys, drives, etc. before we get into azure filetransfer 
                if (callEnsureSASKeys)
                    LoadSettings();
                
                et.ElapsedMs("Done");
            }
            catch (Exception e) { EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => circleID), ReflectionHelper.PrintNameVal(() => appFolder)); }
        }

        // Special case -> This is ONLY to be used by the circle host on create.  at this
        // time, we've already put the table, csas and stuff like that in cloud, no need to go get it.
        public dtoResult ProvisionAzureNewCircle(string settingsFile, IPAWebService createOrJoinCloudService)
        {
            // Passes the identity and keys stored by Initialize, together with the current SAS
            // bundle, so Initialize must have run first.
            return CircleCreate.ProvisionAzureNewCircle_Shared
            (settingsFile, createOrJoinCloudService, m_userID, m_circleID, m_publicKey, m_circlePublicKey, m_customerID, m_customerAuthToken, m_csas);
        }
        

		/// <summary>
		/// Clears AzureCommsEnabled before stopping the subscription. That way CanConnect fails and
		/// incoming messages are discarded even if Stop throws.
		/// </summary>
		public void Shutdown()
		{
			using (MethodLoggerX.Log(""))
			{
				try
				{
					AzureCommsEnabled = false;
					if (m_topicSubscription != null)
						m_topicSubscription.Stop();
				}
				catch (Exception e) { EH.StdLogException(log, e); }
			}
		}



		/// <summary>
		/// Returns false when CanConnect fails or any exception is caught. The remote name is
		/// resolved inside the container named by the storage SAS URI.
		/// </summary>
		async public Task<bool> UploadFile(string sourceFileName, string remoteFileName)
        {
            ElapsedTimer et = new ElapsedTimer("UploadFile");

            try
            {
                if (CanConnect() == false)
                    return false;


                RenewIfNeccessary();

                log.InfoFormat("About to UploadFile {0}", remoteFileName);

                // Retrieve a handle to the existing blob.

                CloudBlockBlob blob = new CloudBlobContainer(new Uri(m_csas.StorageSAS)).GetBlockBlobReference(remoteFileName);

				// The local file is streamed rather than read into memory. Uploading to an
				// existing blob name replaces that blob's content.
				using (FileStream fileStream = System.IO.File.OpenRead(sourceFileName))
				{
					await blob.UploadFromStreamAsync(fileStream);
				}

				et.ElapsedMs("uploading {0}", remoteFileName);

                return true;
            }
            catch (Exception e)
            {
				EH.StdLogException(log, e);
                return false;
            }
        }

        /// <summary>
        /// On success it sets Result to true and puts the path of a new circle temp file in
        /// StringData1. A failed connection check fills MessageText instead, and an exception is
        /// stored in ThrownException and logged as a warning.
        /// </summary>
        async public Task<dtoResult> DownloadFile(string remoteFileName, string fmapIDForDownloadProgressTracking)
        {
			dtoResult ret = new dtoResult();

            ElapsedTimer et = new ElapsedTimer("DownloadFile");

            try
            {
                if (!CanConnect())
                {
                    ret.MessageText = string.Format("Cannot {0}, cannot connect to cloud at this time.", new StackFrame().GetMethod().Name);
                    return ret;
                }

                RenewIfNeccessary();

                // Retrieve a handle to the existing blob.
                CloudBlockBlob blob = new CloudBlobContainer(new Uri(m_csas.StorageSAS)).GetBlockBlobReference(remoteFileName);

                // Set up a cancellation source for this download.
                var downloadCancelSource = new CancellationTokenSource();
                var downloadCancelToken = downloadCancelSource.Token;

                // Create a temporary download destination specific to this circle.
                string tempDownloadDestination = ClientShared.GetCircleTempFile(m_circleID);

                // Registers the temp path with the bandwidth tracker under the given file-map ID,
                // so download progress can be reported while the file grows.
                FileMapManagerBandwidthTracker.MonitorFileDownloadProgress(tempDownloadDestination, fmapIDForDownloadProgressTracking, m_circleID);

                // Download the file.
                using (FileStream fs = new FileStream(tempDownloadDestination, FileMode.OpenOrCreate))
                {
                    var opCtx = new OperationContext();
                    var opt = new BlobRequestOptions();
                    // The download task is started before its cancellation source is registered.
                    // If CancelActiveDownloads fires, the token cancels the task and the await
                    // below throws into the catch block.
                    var t = blob.DownloadToStreamAsync(fs, null, opt, opCtx, downloadCancelToken);
                    m_downloadCancelManager.RegisterDownload(downloadCancelSource);
                    await t;
                }

                // Get length of the source file for logging only
                var tempFileInfo = new FileInfo(tempDownloadDestination);
                et.ElapsedMs($"DownloadFile downloaded file {remoteFileName} size {tempFileInfo.Length.GetFriendly()} {tempFileInfo.Length} ");

                // Deregister download from the cancel manager and give back the cancellation source.
                m_downloadCancelManager.DeregisterDownload(downloadCancelSource);

                // Ret.
                ret.Result = true;
                ret.StringData1 = tempDownloadDestination;
            }
            catch (Exception e)
            {
                log.WarnFormat("Got into EH for iOS public async Task<dtoResult> DownloadFile -> {0}", e.Message);
                ret.ThrownException = e;
            }


            return ret;
        }

        /// <summary>
        /// Returns null when CanConnect fails or an error occurs, and an empty list when nothing
        /// matches, so callers can tell the two apart. The listing is flat, so blobs under virtual
        /// folders are included. It reads up to 1000 items per page and follows continuation tokens
        /// until the service returns none.
        /// </summary>
        async public Task<List<FileDetails>> GetFileList(string prefixFilter)
        {
            ElapsedTimer et = new ElapsedTimer("GetFileList");
            List<FileDetails> results = new List<FileDetails>();

            try
            {
                if (CanConnect() == false)
                    return null;


                RenewIfNeccessary();

                CloudBlobContainer container = new CloudBlobContainer(new Uri(m_csas.StorageSAS));

                BlobContinuationToken token = null;

                do
                {
                    //added max of 1000 for limit (going through continuation tokens as well)
                    BlobResultSegment resultSegment = await container.ListBlobsSegmentedAsync(prefixFilter, true, BlobListingDetails.Copy, 1000, token, null, null);
                    token = resultSegment.ContinuationToken;

                    foreach (IListBlobItem item in resultSegment.Results)
                    {
                        // The exact type comparison keeps only block blobs, so page blobs, append
                        // blobs and directory entries are skipped.
                        if (item.GetType() == typeof(CloudBlockBlob))
                        {
                            CloudBlockBlob blob = (CloudBlockBlob)item;

                            // Blobs without a LastModified value get DateTime.MinValue, which
                            // sorts them as the oldest.
                            DateTime lastWriteTime = DateTime.MinValue;
                            if (blob.Properties.LastModified.HasValue)
                                lastWriteTime = blob.Properties.LastModified.Value.UtcDateTime;

                            FileDetails fi = new FileDetails()
                            {
                                FileName = blob.Name,
                                LastWriteUTC = lastWriteTime,
                                ContentMD5 = blob.Properties.ContentMD5,
                                ETag = blob.Properties.ETag,
                            };

                            results.Add(fi);
                        }
                    }
                } while (token != null);

                et.ElapsedMs("done getting file list for {0}", prefixFilter);

            }
            catch (Exception e) 
            { 

                EH.StdLogException(log, e); 
                return null;
            }

            return results;
        }

        /// <summary>
        /// Returns false when the connection check fails or an exception is caught.
        /// </summary>
        async public Task<bool> DeleteFile(string fileName)
        {
            try
            {
                if (!CanConnect())
                {
                    return false;
                }

                RenewIfNeccessary();

                log.InfoFormat("DeleteFile deleting -> {0}", fileName);
                CloudBlockBlob blob = new CloudBlobContainer(new Uri(m_csas.StorageSAS)).GetBlockBlobReference(fileName);
                return true;
            }
            catch (Exception e) { EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => fileName)); }

            return false;
        }

        async public Task<bool> RenameFile(string remoteFromFileName, string remoteToFileName)
        {
            using (MethodLoggerX.Log("RenameFile"))
            {
                try
                {
					if (!CanConnect())
						return false;


					RenewIfNeccessary();
                }
                catch (Exception e) { EH.StdLogException(log, e); }

                return false;
            }
        }

		/// <summary>
		/// The connection check runs outside the try block. The lease manager keeps the blob
		/// reference and the lease under remoteFileName, so later lease-based calls must use the
		/// same name.
		/// </summary>
		public async Task<dtoResult> GetLease(string remoteFileName)
		{
			using (MethodLoggerX.Log("GetLease"))
			{
				dtoResult dto = new dtoResult();

				if (!CanConnect())
				{
					dto.MessageText = "Can't Connect";
					return dto;
				}


				try
				{
					RenewIfNeccessary();

					// Retrieve a handle to the existing blob.
					CloudBlobContainer container = new CloudBlobContainer(new Uri(m_csas.StorageSAS));
					CloudBlockBlob blob = container.GetBlockBlobReference(remoteFileName);

					// The result, including its success flag and message, comes entirely from the
					// lease manager.
					dto = await m_blobLeaseManager.AcquireLease(blob, remoteFileName);
				}
				catch (Exception e)
				{
					dto.ThrownException = e;
				}

				return dto;
			}
		}


		public async Task<dtoResult> ReleaseLease(string remoteFileName)
		{
			using (MethodLoggerX.Log("ReleaseLease"))
			{
				dtoResult dto = new dtoResult();

				if (!CanConnect())
				{
					dto.MessageText = "Can't Connect";
					return dto;
				}


				try
				{
					RenewIfNeccessary();

					// Result holds the lease manager's answer. A failure is reported either as
					// false or as an exception stored in ThrownException.
					bool bReleased = await m_blobLeaseManager.ReleaseLease(remoteFileName);

					dto.Result = bReleased;

				}
				catch (Exception e)
				{
					dto.ThrownException = e;
					EH.StdLogException(log, e);
				}

				return dto;
			}
		}

		/// <summary>
		/// Needs an earlier GetLease for the same name, and checks for that lease before the
		/// connection. It downloads into a new circle temp file and returns the path in
		/// StringData1.
		/// </summary>
		public async Task<dtoResult> DownloadFileWithLease(string remoteFileName)
		{
			using (MethodLoggerX.Log("DownloadFileWithLease"))
			{
				dtoResult dto = new dtoResult();
				try
				{
					BlobWithLease bwl = m_blobLeaseManager.GetBlobWithLease(remoteFileName);

					if (bwl == null)
					{
						dto.MessageText = string.Format("No lease for {0} found.", remoteFileName);
						return dto;
					}

					if (!CanConnect())
					{
						dto.MessageText = "Can't Connect";
						return dto;
					}


					RenewIfNeccessary();

					string tempDownloadDestination = ClientShared.GetCircleTempFile(m_circleID);

					// Download the file.
					using (FileStream fs = new FileStream(tempDownloadDestination, FileMode.OpenOrCreate))
					{
						// An empty lease ID means plain access. Otherwise the lease ID is sent as
						// an access condition, which the storage service checks against the blob's
						// active lease.
						if (string.IsNullOrEmpty(bwl.LeaseID))
						{
							await bwl.Blob.DownloadToStreamAsync(fs);
						}
						else
						{
							AccessCondition ac = new AccessCondition();
							ac.LeaseId = bwl.LeaseID;

							var opt = new BlobRequestOptions();

							var opCtx = new OperationContext();

							await bwl.Blob.DownloadToStreamAsync(fs, ac, opt, opCtx);
						}
					}
					dto.Result = true;
					dto.StringData1 = tempDownloadDestination;
				}
				catch (Exception e)
				{
					dto.ThrownException = e;
					EH.StdLogException(log, e);
				}

				return dto;
			}
		}

		/// <summary>
		/// Follows the same order as DownloadFileWithLease: lease lookup, connection check, then
		/// renewal. It writes through the blob reference stored with the lease.
		/// </summary>
		public async Task<dtoResult> UploadFileWithLease(string sourceFileName, string remoteFileName)
		{
			using (MethodLoggerX.Log("UploadFileWithLease"))
			{
				dtoResult dto = new dtoResult();
				try
				{
					BlobWithLease bwl = m_blobLeaseManager.GetBlobWithLease(remoteFileName);

					if (bwl == null)
					{
						dto.MessageText = string.Format("No lease for {0} found.", remoteFileName);
						return dto;
					}

					if (!CanConnect())
					{
						dto.MessageText = "Can't Connect";
						return dto;
					}


					RenewIfNeccessary();


					// Upload the file.
					using (FileStream fileStream = System.IO.File.OpenRead(sourceFileName))
					{
						// Azure rejects writes to a blob with an active lease unless the matching
						// lease ID is supplied. An empty LeaseID therefore uploads without any
						// condition.
						if (string.IsNullOrEmpty(bwl.LeaseID))
						{
							await bwl.Blob.UploadFromStreamAsync(fileStream);
						}
						else
						{
							AccessCondition ac = new AccessCondition();
							ac.LeaseId = bwl.LeaseID;

							await bwl.Blob.UploadFromStreamAsync(fileStream, ac, new BlobRequestOptions(), new OperationContext());
						}
					}

					dto.Result = true;
				}
				catch (Exception e)
				{
					dto.ThrownException = e;
					EH.StdLogException(log, e);
				}

				return dto;
			}
		}

		/// <summary>
		/// Cancels every download registered by DownloadFile that is still in flight.
		/// </summary>
		public void CancelActiveDownloads()
        {
            m_downloadCancelManager.CancelAll();
        }


		#region Table Related

		/// <summary>
		/// Expects a URI of the form account-endpoint/table-name?token. It splits at the first '?'
		/// to get the token credentials, then cuts the last path segment to get the account
		/// endpoint. If there is no '?', Substring throws, the error is logged and null is
		/// returned.
		/// </summary>
		private CloudTableClient TableClientFromURI(string tableSas)
		{
			using (MethodLoggerX.Log(""))
			{
				CloudTableClient tableClient = null;

				try
				{
					string tableStorageSAS = tableSas.Substring(0, tableSas.IndexOf('?'));
					string tableSAS = tableSas.Substring(tableStorageSAS.Length);

					StorageCredentials cred = new StorageCredentials(tableSAS);

					tableStorageSAS = tableStorageSAS.Substring(0, tableStorageSAS.LastIndexOf("/"));

					tableClient = new CloudTableClient(new Uri(tableStorageSAS), cred);

				}
				catch (Exception e) { EH.StdLogException(log, e); }

				return tableClient;
			}
		}


		#endregion

		#region Private Methods


		/// <summary>
		/// First tries the CircleSAS.json cache in the app folder; an unreadable or invalid file
		/// leaves m_csas null. If the bundle is null or due for renewal, it asks the web service.
		/// It refreshes only when the circle exists, and rewrites the cache whenever m_csas is
		/// non-null after that attempt.
		/// </summary>
		private void LoadSettings()
		{
			using (MethodLoggerX.Log(""))
			{
				try
				{
					// Get CircleSAS from the local app folder file.
					string tempFileName = Path.Combine(m_appFolder, "CircleSAS.json");
					string json = string.Empty;
					if (File.Exists(tempFileName))
					{
						try
						{
							using (TextReader reader = new StreamReader(tempFileName))
							{
								json = reader.ReadToEnd();
							}
							m_csas = JsonConvert.DeserializeObject<CircleSAS>(json);
						}
						catch (Exception e)
						{
							m_csas = null;
							EH.StdLogException(log, e);
						}
					}

					// Get/refresh CircleSAS from the server.
					if (m_csas == null || NeedToRenew(m_csas))
					{
						log.InfoFormat("{0} decided we need a new m_csas for appfolder:{1}", new StackFrame().GetMethod().Name, m_appFolder);

						// Kept in m_cs so that RenewIfNeccessary can reuse the same client later.
						m_cs = GetCircleSupport();

						if (m_cs.CircleExists(m_circleID, m_customerID))
						{
							SetCSASFromJoinCircle();
						}

						// Update CircleSAS local json file.
						if (m_csas != null)
						{
							json = JsonConvert.SerializeObject(m_csas);

							File.WriteAllText(tempFileName, json);
						}
					}
				}
				catch (Exception e) { EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => m_appFolder)); }
			}
		}

		/// <summary>
		/// Returns true when the bundle is missing, has no table SAS, or expires within
		/// RENEW_THRESHOLD_IN_MIN. For example, an expiry of 10:00 UTC checked at 07:30 UTC leaves
		/// 150 minutes, which is below 180, so it returns true. If an exception occurs, it is
		/// logged and the method returns false.
		/// </summary>
		private bool NeedToRenew(CircleSAS csas)
        {
            try
            {
                // sanity checks.
                if (csas == null)
                    return true;

                if (string.IsNullOrEmpty(csas.TableSAS))
                    return true;

                // Because of timezone issues, UTC gives you an ability to have the 
                // smallest possible difference in expiration and renewal times.
                TimeSpan span = csas.Expiry - DateTime.UtcNow;
                if (span.TotalMinutes < RENEW_THRESHOLD_IN_MIN)
                    return true;

            }
            catch (Exception e) { EH.StdLogException(log, e); }

            return false;
        }

        /// <summary>
        /// Creates a new platform-specific web service client on every call and points it at
        /// SERVICEURI.
        /// </summary>
        private IPAWebService GetCircleSupport()
        {
            IPAWebService circleSupport = WebServiceForPlatform.GetCircleSupportWS();
				circleSupport.SetURI(SERVICEURI);
            return circleSupport;
        }

        /// <summary>
        /// If Initialize took the bundle from a fresh local cache, m_cs was never created, so it is
        /// created here on demand. Errors are logged, and the calling storage operation then goes
        /// on with whatever m_csas holds.
        /// </summary>
        private void RenewIfNeccessary()
        {
            try
            {
                if (NeedToRenew(m_csas) == true)
                {
                    if (m_cs == null)
                    {
                        log.WarnFormat("{0} m_cs was null", new StackFrame().GetMethod().Name);
                        m_cs = GetCircleSupport();
                    }

                    SetCSASFromJoinCircle();
                }
            }
            catch (Exception e) { EH.StdLogException(log, e); }
        }

		#endregion


        #region pubsub - push pop model

        /// <summary>
        /// Does nothing when the SAS bundle or its topic key value is missing, so it must run after
        /// Initialize has loaded settings. The subscription is built from the stored m_userID and
        /// circle container name, and its messages are routed to OnNewSubscriptionClientMessage.
        /// </summary>
        void IMessagePushPop.Initialize(string appFolder, string userID, string circleID)
        {
            using (MethodLoggerX.Log("IMessagePushPop.Initialize"))
            {
                try
                {
                    if (m_csas == null || string.IsNullOrEmpty(m_csas.TopicKeyValue) )
                        return;

                    // Shortens the configured Service Bus address to the bus name that TopicSub
                    // expects.
                    string busNameShort = StringExtension.GetServiceBusNameFromAddress(FendaDorConfig.Settings.CloudServiceBus_v3);

                    // Start reading S/B topic (where people write to our inbox.
                    m_topicSubscription = new TopicSub(busNameShort, CircleContainerName, m_userID, m_csas.TopicKeyName, m_csas.TopicKeyValue);
                    m_topicSubscription.OnMessage = new OnMessageDelegate(OnNewSubscriptionClientMessage);
                }
                catch (Exception e) { EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => appFolder), ReflectionHelper.PrintNameVal(() => userID), ReflectionHelper.PrintNameVal(() => circleID)); }  
            }
        }

        /// <summary>
        /// Returns silently when no subscription exists. The object is sent as JSON with ObjectName
        /// and SenderID properties. Receivers use SenderID to skip their own messages.
        /// </summary>
        public async Task PushObject(string objName, object serializableObject)
        {
            using (MethodLoggerX.Log("PushObject"))
            {
                if (m_topicSubscription == null)
                    return;

                try
                {
                    string json = JsonConvert.SerializeObject(serializableObject);

                    Dictionary<string, string> properties = new Dictionary<string, string>();
                    properties.Add("ObjectName", objName);
                    properties.Add("SenderID", m_userID);
                    m_topicSubscription.PushMessage(json, properties);
                }
                catch (Exception e) { EH.StdLogException(log, e); }  
            }
        }

        public void PostObject(string objName, object serializableObject)
        {
            PushObject(objName, serializableObject);
        }  

        /// <summary>
        /// Expects a dictionary with SenderID, ObjectName and body entries. Messages whose SenderID
        /// matches m_userID, ignoring case, are dropped. A failed cast or a missing key is caught
        /// and logged. Nothing is forwarded when comms are disabled or no handler is set.
        /// </summary>
        public void OnNewSubscriptionClientMessage(object obj)
        {
            try
            {
                if (AzureCommsEnabled == false)
                    return;

                ElapsedTimer et = new ElapsedTimer(new StackFrame().GetMethod().Name);

                Dictionary<string, object> dict = (Dictionary<string, object>)obj;
                String strObjectName = string.Empty;

                if (OnMessage != null)
                {
                    if (String.Compare(Convert.ToString(dict["SenderID"]), m_userID, true) == 0)
                        return;

                    strObjectName = Convert.ToString(dict["ObjectName"]);
                    string strBody = dict["body"] as string;
                    OnMessage(strObjectName, strBody);
                }

                // Logs the elapsed time even when no handler ran; in that case the object name is
                // empty.
                et.ElapsedMs(strObjectName);
            }
            catch (Exception e) { EH.StdLogException(log, e); }
        }

        public void SetNewCloudRealTimeMessageCallback(NewMessage callback)
        {
            using (MethodLoggerX.Log(""))
            {
                OnMessage = callback;
            }
        }

        /// <summary>
        /// Defaults to false, so CanConnect fails and incoming messages are ignored until
        /// Initialize sets it.
        /// </summary>
        private bool AzureCommsEnabled;
		#endregion
		#region IPA

		/// <summary>
		/// Runs on the thread pool and maps each peer ID to its last access time. It returns an
		/// empty dictionary when the app is sleeping, the connection check fails or the service
		/// returns null. A duplicate peer ID makes Add throw, which leaves only the entries added
		/// before it. Transient errors are not logged.
		/// </summary>
		public Task<Dictionary<string, DateTime>> GetLastAccessTimes(int iTimeout = 15000)
        {
            Dictionary<string, DateTime> retDict = new Dictionary<string, DateTime>();
            return Task.Run(() =>
            {
				if (ClientShared.Instance.PlatformSpecificHandler.CurrentState() == ApplicationState.Sleeping)
					return retDict;

				ElapsedTimer et = new ElapsedTimer("GetLastAccessTimes");

                try
                {
                    if (CanConnect() == false)
                        return retDict;

                    IPAWebService cSupport = WebServiceForPlatform.GetCircleSupportWS();
                    // Uses its own client with the caller's timeout in milliseconds, 15000 by
                    // default, so other calls keep their timeout.
                    cSupport.SetWsTimeout(iTimeout);
                    PeerStatusInfo[] results = cSupport.OnlineStatus(m_circleID, m_customerID);
                    if (results == null)
                        return retDict;

                    foreach (PeerStatusInfo ps in results)
                    {
                        retDict.Add(ps.PeerID, ps.LastAccess);
                    }
                    et.ElapsedMs("getting last access times");
                }
                catch (Exception e)
                {
                    if (!e.IsTransientException())
                        EH.StdLogException(log, e);
                }

                return retDict;
            });
        }


        #endregion
    }
}
