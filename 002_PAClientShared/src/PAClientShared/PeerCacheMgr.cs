using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MessagesPCL;
using static MessagesPCL.SyncRelated;
using Newtonsoft.Json;

namespace PAClientShared
{
	/// <summary>
	/// Caches master profiles and their device IDs, per-device incoming message caches and the last
	/// live online/offline status times. Profile state is guarded by a named PaMutex built from the
	/// host's AppID, while the message cache map uses a plain lock.
	/// </summary>
	public class PeerCacheMgr
	{
		// each circle gets one of these
		private Dictionary<string, MasterProfileSettings> AllMasterProfiles;

		/// <summary>
		/// Maps each device profile ID to the master profile that lists it, compared
		/// case-insensitively. UpdateMPF removes the old profile's devices before remapping, so a
		/// device dropped from a profile stops resolving to it.
		/// </summary>
		private Dictionary<string, string> DeviceProfileIDsToMasterProfileIDs;

		private static IPALog log
		{
			get
			{
				if(m_log == null)
					m_log = Logging.GetClassLogger("");
				return m_log;
			}
		}

		/// <summary>
		/// Keyed by the UserID of live status messages. Every read or write happens while the
		/// instance mutex is held.
		/// </summary>
		private Dictionary<string, OnlineOfflineMessages> m_RTM_DeviceCache = new Dictionary<string, OnlineOfflineMessages>(StringComparer.CurrentCultureIgnoreCase);

		private FendaDorHost Host;

		public PeerCacheMgr(FendaDorHost host)
		{
			m_msgCacheAllDevices = new Dictionary<string, IncomingMessageCache>(StringComparer.InvariantCultureIgnoreCase);
			Host = host;
			// The mutex name is static, so a second instance for another host overwrites it and
			// all instances then share the newest name.
			m_InstanceMutexName = string.Format("{0}-{1}",Host.AppID, this.GetType().Name);
			// The constructor only builds the dictionaries, so it enters the mutex here before any
			// other member can.
			using(new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
			{
				AllMasterProfiles = new Dictionary<string, MasterProfileSettings>(StringComparer.CurrentCultureIgnoreCase);
				DeviceProfileIDsToMasterProfileIDs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
			}
		}

		public static string m_InstanceMutexName = string.Empty;

		#region Global vars

		public string GetDisplayNameForDeviceID (string deviceID )
		{
			string res = PaConstants.Client.UNNAMED;
			try
			{
				using(new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
				{
					var mpf = GetMasterProfileForDeviceID(deviceID);

					if(mpf != null)
						res = mpf.MasterProfileDisplayName;
				}
			}
			catch(Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => deviceID));
			}
			return res;

		}

		public DevicePlatform GetDevicePlatform (string mpfID, string deviceID)
		{
			DevicePlatform res = DevicePlatform.PLATFORM_UNSPECIFIED;
			try
			{
				using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
				{
					var mpf = GetMasterProfileByID(mpfID);
					// This looks up the requested device within the requested profile. If that
					// profile is not loaded, mpf is null and the result stays Unknown after the
					// exception is logged.
					var thisDevice = mpf.MasterProfileDeviceProfiles.Where(qry => qry.DeviceProfileID.EqualsInsensitive(deviceID)).FirstOrDefault();
					if (thisDevice != null)
						res = thisDevice.Platform;
				}
			}
			catch(Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => deviceID), ReflectionHelper.PrintNameVal(() => mpfID));
			}
			return res;
		}

		public MasterProfileSettings GetMasterProfileForDeviceID (string deviceProfileID)
		{
			MasterProfileSettings res = null;

			using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
			{
				string mpfID = string.Empty;
				// A device known to the map whose profile is missing from AllMasterProfiles still
				// returns null, because TryGetValue leaves res at its default.
				if (deviceProfileID.NotNullEmpty() && DeviceProfileIDsToMasterProfileIDs.ContainsKey(deviceProfileID))
				{
					mpfID = DeviceProfileIDsToMasterProfileIDs[deviceProfileID];
					AllMasterProfiles.TryGetValue(mpfID, out res);
				}
			}
			return res;
		}

		public MasterProfileSettings GetMasterProfileByID(string mpfID)
		{
			MasterProfileSettings res = null;
			try
			{
				using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
				{
					AllMasterProfiles.TryGetValue(mpfID, out res);
				}
			}
			catch(Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => mpfID));
			}
			return res;
		}

		public MasterProfileSettings GetMasterProfileCurrentUser ()
		{
			MasterProfileSettings res = null;
			using(new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
			{
				string mpfID = Host.GetMasterID();
				AllMasterProfiles.TryGetValue(mpfID, out res);
			}
			return res;
		}

		#endregion Global vars

		#region MPF

		internal void UpdateMPF(MasterProfileSettings newMPF)
		{
			try
			{
				log.InfoFormat("{0} for mpf ID {1}", new StackFrame().GetMethod().Name, newMPF.MasterProfileID);
				using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
				{
					var existMPF = default(MasterProfileSettings);
					var wasOnline = false;

					AllMasterProfiles.TryGetValue(newMPF.MasterProfileID, out existMPF);
					if (existMPF != null)
					{

						// A replaced profile keeps its old Online flag, and a brand new one starts
						// offline until the next status refresh.
						wasOnline = existMPF.Online;  //they keep their existing online status because we only update online state based on seeing their *PVM files.

						foreach (var device in existMPF.MasterProfileDeviceProfiles)
						{
							DeviceProfileIDsToMasterProfileIDs.Remove(device.DeviceProfileID);
						}
					}

					newMPF.Online = wasOnline;

					var mpfFileName = MasterProfileSettings.GetMasterProfileFileName(newMPF.MasterProfileID);
					newMPF.SetJsonFilePath(PaConverters.GetLocalSysFilePathStatic(mpfFileName, Host));

					// Devices must be mapped after the profile is stored so that every mapped ID
					// resolves to an entry in AllMasterProfiles.
					AllMasterProfiles[newMPF.MasterProfileID] = newMPF;

					MapDevices(newMPF);

				}

				// if the MPF is for the current user, then we need to clear out the device cache, since there could be changes in there.
				if ( newMPF.MasterProfileID == Host.GetMasterID())
				{
					ClientShared.Instance.MobileDeviceCache.ClearCacheAllMobileDevicesLocallyRegistered();
				}
			}
			catch (Exception ex) { EH.StdLogException(log, ex); }
		}

		public List<string> GetMasterProfileIDs()
		{
			var res = new List<string>();

			using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
			{
				foreach (var key in AllMasterProfiles.Keys)
				{
					res.Add(key);
				}
			}

			return res;
		}

		public List<MasterProfileSettings> GetMasterProfiles()
		{
			var res = new List<MasterProfileSettings>();
			try
			{
				using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
				{
					foreach (var mpf in AllMasterProfiles.Values)
					{
						// The caller gets deep clones, so changes to the returned list never reach
						// the cache and the caller can use it without the mutex.
						res.Add((MasterProfileSettings)mpf.DeepClone());
					}
				}
			}
			catch(Exception ex)
			{
				EH.StdLogException(log, ex );
			}
			return res;
		}

		internal List<string> GetAllDeviceProfileIds ()
		{
			var deviceProfiles = new List<string>();
			try
			{
				var mpfs = default(List<MasterProfileSettings>);
				using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
				{
					// GetMasterProfiles already takes the same mutex, so this outer hold only
					// works if PaMutex can be re-entered on the same thread.
					mpfs = GetMasterProfiles();
				}

				foreach (var mpf in mpfs)
				{

					var ProfileProfileIDs = mpf.MasterProfileDeviceProfiles.Select(qry => qry.DeviceProfileID).ToList();
					foreach (var devID in ProfileProfileIDs)
					{
						deviceProfiles.Add(devID);
					}
				}
			}
			catch(Exception ex)
			{
				EH.StdLogException(log, ex );
			}
			return deviceProfiles;
		}
		#endregion MPF

		#region PVM

		Dictionary<string, IncomingMessageCache> m_msgCacheAllDevices;

		internal void PrepareEmptyMessageCacheForAllDevicesInCircleSettingsFile ()
		{
			// regardless of circle (currently only have one), create the empty message caches for each known device. 
			try
			{
				var cnt = 0;
				var mpfs = default(List<MasterProfileSettings>);
				using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
				{
					mpfs = GetMasterProfiles();
				}

				foreach (var mpf in mpfs)
				{

					var ProfileProfileIDs = mpf.MasterProfileDeviceProfiles.Select(qry => qry.DeviceProfileID).ToList();
					foreach (var devID in ProfileProfileIDs)
					{
						PrepareEmptyMessageCacheForDevice(devID);
						// cnt counts device caches that were asked for, including ones that
						// already existed.
						cnt++;
					}
				}
			}
			catch(Exception ex)
			{
				EH.StdLogException(log, ex );
			}
		}
		#endregion PVM

		#region Profile File Loading

		internal void LoadMasterProfilesFromDisk()
		{
			try
			{
				var mpfDirPath = PaConverters.GetSysFolderForCircleOrTopic(Host, string.Empty);
				var mpfFilePaths = Paths.GetFiles(mpfDirPath, ("*.mpf"));
				foreach (var filePath in mpfFilePaths)
				{
					var mpf = JsonConvert.DeserializeObject<MasterProfileSettings>(File.ReadAllText(filePath));
					if (mpf != null)
					{
						using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
						{
							mpf.SetJsonFilePath(filePath);
							// Files are loaded in the order the directory listing returns them. If
							// two files carry the same MasterProfileID, the last one read wins,
							// and its device mappings are added without removing the earlier ones.
							AllMasterProfiles[mpf.MasterProfileID] = mpf;
							MapDevices(mpf);
						}

						// through some weirdnesss it is possible that we have MFPs on the disk, with those, we don't have thumbnails, so to be all 
						// self-consistent, we create a thumbnail for each MPF that arrives.
						ImageRelated.SaveThumbnailFileToDisk( UserInterfaceShared.GetMasterProfileImageBytesSafe(mpf));

					}
					else
					{
						// Logs at most once per 60000 ms under key 15, so a folder full of bad
						// files does not flood the log.
						EH.LogOnce(log, 15, false, 60000, "LOGONCE 15 Got a null MasterProfileSettings deserializing {0}", filePath);
					}
				}

				ClientShared.Instance.MobileDeviceCache.ClearCacheAllMobileDevicesLocallyRegistered();
			}
			catch(Exception ex)
			{
				EH.StdLogException(log, ex );
			}
		}

		public void PrepareEmptyMessageCacheForDevice (string deviceProfileId)
		{
			lock (m_msgCacheAllDevices)
			{
				// The first cache for a device is kept so that state it has already built up is
				// never replaced.
				if (!m_msgCacheAllDevices.ContainsKey(deviceProfileId))  // NOT getting overwritten.
				{
					var cache = new IncomingMessageCache(Host, deviceProfileId); 
					m_msgCacheAllDevices[deviceProfileId] = cache;
				}
			}
		}

		/// <summary>
		/// This method adds the deviceIDs for this MPF to the global map of mpfIDs. Duplicate overwrite.
		/// It should be called whenever a new Master Profile is loaded from files.
		/// </summary>
		/// <param name="masterProfile">Master profile.</param>
		private void MapDevices(MasterProfileSettings masterProfile)
		{
			foreach (var device in masterProfile.MasterProfileDeviceProfiles)
			{
				DeviceProfileIDsToMasterProfileIDs[device.DeviceProfileID] = masterProfile.MasterProfileID;
			}
		}

		/// <summary>
		/// Nothing is raised when there are no subscribers. The log line is written only after the
		/// handlers return.
		/// </summary>
		private void FireMembersOnlineStatusChanged ( )
		{
			try
			{

				if (Host.MembersOnlineStatusChanged != null)
				{
					var baseCircleEvtArgs = new BaseCircleEventArgs()
					{
						AppID = Host.AppID
					};
					Host.MembersOnlineStatusChanged(this, baseCircleEvtArgs);
					log.InfoFormat("{0} for circle {1}",new StackFrame().GetMethod().Name,baseCircleEvtArgs.AppID);
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex );
			}
		}
		private static IPALog m_log = null;
		#endregion Profile File Loading

		#region PVM File Loading

		internal  void HandleIncomingMessage (MessageWithUserID msg)
		{
			try
			{
				if (msg.IsRealTimeMessage)
				{
					var refreshOnlineStatuses = false;
					using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
					{
						if (msg.MsgType == (int)DefinedMessageTypes.OfflineStatus)
						{
							// If an offline and an online message arrive at the same instant,
							// offline wins because CheckRTMsAboutOnlineOffline needs online to be
							// strictly later.
							GetCachedEntry(msg.UserID).RTM_UserStatusOffline = G.TimeFix.UtcNow;  // this one wins if its a tie
							log.InfoFormat("{0} deviceID {1} is now offline",new StackFrame().GetMethod().Name,msg.UserID);
							refreshOnlineStatuses = true;
						}
						else if (msg.MsgType == (int)DefinedMessageTypes.OnlineStatus)
						{
							GetCachedEntry(msg.UserID).RTM_UserStatusOnline = G.TimeFix.UtcNow;
							log.InfoFormat("{0} deviceID {1} is now online",new StackFrame().GetMethod().Name,msg.UserID);
							refreshOnlineStatuses = true;
						}
					}
					// Live status only triggers a cloud refresh in Foreground sync priority.
					// Otherwise the new times wait for the next UpdatePeerStatus.
					if (refreshOnlineStatuses &&  Host.m_syncPriority == SyncPriority.Foreground)
					{
						UpdatePeerStatus();  // note: this gets instance mutex. so not called from within the mutext lock above
					}
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex );
			}
		}

		// MUST get the mutex before calling this.
		private OnlineOfflineMessages GetCachedEntry ( string deviceProfileId )
		{
			OnlineOfflineMessages cacheEntry = null;
			if (m_RTM_DeviceCache.ContainsKey(deviceProfileId))
			{
				cacheEntry = m_RTM_DeviceCache[deviceProfileId];
			}
			else
			{
				cacheEntry = new OnlineOfflineMessages();
				m_RTM_DeviceCache[deviceProfileId] = cacheEntry;
			}
			return cacheEntry;
		}

		// ************* Online/Offline section *************

		// This must be run in its own thread as it makes network calls on occasion
		internal void UpdatePeerStatus ()
		{
			Task.Factory.StartNew(() =>
			{
				// The signature is taken before and after the cloud query, and the event fires
				// only when some profile's Online flag actually changed.
				var oldOnlineStatus = GetHashOnlineStatuses();

				QueryCloudUpdateMemberStatus();

				var newOnlineStatus = GetHashOnlineStatuses();

				if (oldOnlineStatus.Equals(newOnlineStatus) == false)
				{
					FireMembersOnlineStatusChanged();
				}
			});
		}

		private string GetHashOnlineStatuses()
		{

			var hashedSig = string.Empty;
			try
			{

				var s = string.Empty;

				using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
				{
					// The keys are sorted so that the same set of statuses always builds the same
					// string, whatever order the dictionary holds them in. Example: "a-True"
					// followed by "b-False".
					foreach (var mpfID in (from qry in AllMasterProfiles.Keys orderby qry select qry).ToList())
					{
						s += string.Format("{0}-{1}", mpfID, AllMasterProfiles[mpfID].Online);
					}
				}
				hashedSig = HashCrc32.GetMD5ForString(s);
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex );
			}
			// On an exception this returns an empty string. Two failed hashes compare equal and so
			// fire no event.
			return hashedSig;

		}

		private void QueryCloudUpdateMemberStatus()
		{
			try
			{
				// get list of device IDs and their last access time
				var lastAccessTimes =  Host.MessagePushPop.GetLastAccessTimes(15000).Result;  

				// An empty result leaves every Online flag as it was instead of marking everyone
				// offline.
				if (lastAccessTimes.Count > 0)
				{
					using (new PaMutex(m_InstanceMutexName, PaConstants.Threading.MUTEX_MEDIUM_WAIT, true))
					{
						// Step 1: set all the MPFs as "Offline"
						var onlineStatus = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase); // masterProfileID, online

						var mpfIDs = (from qry in AllMasterProfiles.Keys select qry).ToList();

						foreach (var mpfID in mpfIDs)
						{
							onlineStatus[mpfID] = false;
						}

						// Step 2: update their online status based on what we found on the cloud
						foreach (var deviceId in lastAccessTimes.Keys)
						{
							// A device counts as online when its last cloud access is younger than
							// NumSecondsForPeerOffline. For example, with a 300 setting, access
							// 200 s ago means online and 400 s ago means offline.
							var deviceOnline = G.TimeFix.UtcNow.Subtract(lastAccessTimes[deviceId]).TotalSeconds < FendaDorConfig.Settings.NumSecondsForPeerOffline;
							// override the status by what is in RTM
							CheckRTMsAboutOnlineOffline(ref deviceOnline, deviceId);

							if (deviceOnline)
							{
								var mpf = GetMasterProfileForDeviceID(deviceId);
								if (mpf != null)
								{
									// A profile is online if any one of its devices is online.
									// Devices with no known profile are ignored.
									onlineStatus[mpf.MasterProfileID] = true;
								}
							}
						}

						var circleDisplayName = Host.SoMgr.CircleSettingsContainer.CircleSettings.DisplayName;
						foreach (var mpf in onlineStatus.Keys)
						{
							if (AllMasterProfiles.ContainsKey(mpf))
							{
								var oldOnlineStatus = AllMasterProfiles[mpf].Online;

								AllMasterProfiles[mpf].Online = onlineStatus[mpf];
								if (AllMasterProfiles[mpf].Online != oldOnlineStatus)
								{
									log.InfoFormat("Online status for {0}:{1} changed to {2}", circleDisplayName, AllMasterProfiles[mpf].MasterProfileDisplayName, AllMasterProfiles[mpf].Online);
								}
							}
							else
							{
								EH.StdLog("ASSERT Why could not get MPF for key?", log, 60000, default(Exception), true, 15, ReflectionHelper.PrintNameVal(() => Host.AppID));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex );
			}
		}


		/// <summary>
		/// Live status messages from the last 120 s override the cloud result. If both kinds are
		/// recent, the later one decides. Messages older than 120 s leave the cloud result alone,
		/// and the MinValue defaults never count as recent.
		/// </summary>
		private void CheckRTMsAboutOnlineOffline ( ref bool deviceOnline, string deviceId)
		{
			try
			{
				if (m_RTM_DeviceCache.ContainsKey(deviceId) == true)
				{
					// if we have told the peer we offline more recently than they told us theyre online, we know theyre really offline
					var secondsSinceOffline			= G.TimeFix.UtcNow.Subtract(m_RTM_DeviceCache[deviceId].RTM_UserStatusOffline).TotalSeconds;
					var peerOfflineMsgRecent		= secondsSinceOffline <= 120d;
					var secondsSinceOnline =      G.TimeFix.UtcNow.Subtract(m_RTM_DeviceCache[deviceId].RTM_UserStatusOnline).TotalSeconds;
					var peerOnlineMsgRecent		= secondsSinceOnline <= 120d;
					if (peerOnlineMsgRecent && peerOfflineMsgRecent)
						deviceOnline = m_RTM_DeviceCache[deviceId].RTM_UserStatusOnline > m_RTM_DeviceCache[deviceId].RTM_UserStatusOffline;
					else if (peerOfflineMsgRecent)
						deviceOnline = false;
					else if (peerOnlineMsgRecent)
						deviceOnline = true;
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex );
			}
		}

		

		/// <summary>
		/// Profiles the file arrived. This method should handle DUPLICATES as well as the out-of order 
		/// processing of files. It should not process a file with the same or older time stamp than 
		/// the copy that is currently in memory. The incoming file does have the original XML Data (and
		/// thus the original Date Time).
		/// </summary>
		/// <param name="profileFullPath">Profile file full path.</param>
		internal void ProfileFileArrived(string profileFullPath)
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					var mpfUpdated = UpdateCacheForNewlyArrivedMPF(profileFullPath);
					// If deserialization failed, mpfUpdated is null and the search enqueue below
					// throws. The exception is caught and logged, but the membership check above
					// has already run.
					if (Host.ProfileUpdate != null && mpfUpdated != null)
					{
						Host.ProfileUpdate(this, new PeerDetailsUpdatedEventArgs()
						{
							AppID = Host.AppID,
							MasterProfileID = mpfUpdated.MasterProfileID
						});
					}
					else
					{
						log.InfoFormat("{0} (Host.ProfileUpdate null {1} mpf == null {2}", new StackFrame().GetMethod().Name, Host.ProfileUpdate == null, mpfUpdated == null);
					}
					Host.OnSettingsUpdateCheckMembershipValidity(profileFullPath);

					PaSearchGlobal.Instance.LuceneIndex.EnqueueWorkItem(Host, string.Empty, string.Empty, string.Empty, mpfUpdated.MasterProfileID);  

					ChatEntryMPFLookupCache.InvalidateMasterProfile(mpfUpdated);
				}
				catch (Exception ex)
				{
					EH.StdLogException(log, ex , ReflectionHelper.PrintNameVal(() => profileFullPath));
				}
			});
		}



		/// <summary>
		/// Returns the deserialized profile, or null. Any newer profile replaces the cached one
		/// with no timestamp comparison.
		/// </summary>
		private MasterProfileSettings UpdateCacheForNewlyArrivedMPF(string mpfFullPath)
		{
			var mpf = default(MasterProfileSettings);
			try
			{
				log.InfoFormat("{0} processing file {1} ............{2}", new StackFrame().GetMethod().Name, Path.GetFileName(mpfFullPath), mpfFullPath);
				mpf = JsonConvert.DeserializeObject<MasterProfileSettings>(File.ReadAllText(mpfFullPath));
				if (mpf == null)
				{
					log.WarnFormat("{0} the deser MPF was null: {1}", new StackFrame().GetMethod().Name, mpfFullPath);
				}
				else
				{
					UpdateMPF(mpf);
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex , ReflectionHelper.PrintNameVal(() => mpfFullPath));
			}
			return mpf;
		}



		/// <summary>
		/// Part 2 of the file processing required to get files loaded into memory.
		/// </summary>
		/// <param name="pvmFilePath">The path to a PVM file on disk to be read and placed in memory.</param>
		internal void PrivateMessageFileArrived(string pvmFilePath)  // called with a FullName to the file as an arg
		{
			IncomingMessageCache deviceMsgCache = null;
			try
			{
				// The lowercase part is critical for the lookups in incomingCache to work properly.
				var deviceProfileID = Path.GetFileNameWithoutExtension(pvmFilePath).ToLower();

				lock (m_msgCacheAllDevices)
				{
					if (m_msgCacheAllDevices.ContainsKey(deviceProfileID))
					{
						deviceMsgCache = m_msgCacheAllDevices[deviceProfileID];
					}
					else
					{
						// GetCreateMsgCacheForDeviceProfile takes the same lock again, which a
						// .NET Monitor allows on the same thread. It has already stored the cache,
						// so the line below only stores it again.
						deviceMsgCache = GetCreateMsgCacheForDeviceProfile(deviceProfileID);
						m_msgCacheAllDevices[deviceProfileID] = deviceMsgCache;
					}
				}
				// Message processing runs as a background task, so search indexing is queued
				// before those messages are handled.
				AsyncProcessUnseenMessagesForPeerDevice(deviceMsgCache, deviceProfileID, pvmFilePath);


				PaSearchGlobal.Instance.LuceneIndex.EnqueueWorkItem(Host, pvmFilePath, string.Empty, string.Empty, string.Empty);

			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex , ReflectionHelper.PrintNameVal(() => pvmFilePath));
			}
		}


		private void AsyncProcessUnseenMessagesForPeerDevice(IncomingMessageCache msgCache, string deviceProfileID, string pvmFullPath)
		{

			Task.Factory.StartNew(() =>
			{
				try
				{
					var unseenMessages = new List<MessageWithUserID>();
					var newMsgs = msgCache.GetPrevUnseenMessages(pvmFullPath);

					foreach (var msg in newMsgs)
					{
						var msgWithExtraFields = msg.ToMsg(Host.AppID, deviceProfileID);  // grabs the extra fields handled correctly
						msgWithExtraFields.IsRealTimeMessage = false;
						unseenMessages.Add(msgWithExtraFields);
					}

					log.InfoFormat("{0} there are {1} messages that need Backend Processing", new StackFrame().GetMethod().Name, unseenMessages.Count);

					// handle the updates to the client. if we have a LOT of msgs, just update visualization
					if (unseenMessages.Count > 5 && Host.OnNewMessages != null)
					{
						Host.BackendProcessNewMessages(unseenMessages);
					}
					else
					{
						foreach (var msg in unseenMessages)
						{
							msg.IsRealTimeMessage = false;
							Host.BackendProcessNewMessage(msg);
						}
					}


				}
				catch (Exception ex)
				{
					EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => deviceProfileID), ReflectionHelper.PrintNameVal(() => pvmFullPath));
				}
			});
		}


		public List<IncomingMessageCache> GetAllDeviceProfileMsgCache()
		{
			// The method returns a snapshot list so callers can iterate it without holding the
			// lock.
			lock (m_msgCacheAllDevices)
			{
				var list = new List<IncomingMessageCache>();
				foreach (var key in m_msgCacheAllDevices)
				{
					list.Add(key.Value);
				}
				return list;
			}
		}


		/// <summary>
		/// Gets the create message cache for device profile. The deviceProfileID should be the normalized, LOWER CASE base filename
		/// of the PVM file that contains all the comments made by that user.
		/// </summary>
		/// <returns>The create message cache for node.</returns>
		/// <param name="deviceProfileID">Device profile id.</param>
		internal IncomingMessageCache GetCreateMsgCacheForDeviceProfile(string deviceProfileID)
		{
			var cache = default(IncomingMessageCache);

			lock (m_msgCacheAllDevices)
			{
				// A null or empty ID is logged and null is returned, so callers must handle a null
				// cache.
				if (deviceProfileID.IsNullEmpty())
				{
					EH.StdLog(string.Format("A null/empty deviceProfileID was passed to {0}. This should be corrected", new StackFrame().GetMethod().Name),
					          log, 60000, default(Exception), true);
				}
				else if (m_msgCacheAllDevices.ContainsKey(deviceProfileID))
				{
					cache = m_msgCacheAllDevices[deviceProfileID];
				}
				else
				{
					cache = new IncomingMessageCache(Host, deviceProfileID);
					m_msgCacheAllDevices[deviceProfileID] = cache;

					log.InfoFormat("{0} created peer {1} and added to m_foundPeers", new StackFrame().GetMethod().Name, deviceProfileID);


				}
			}
			return cache;
		}

		public bool IsMyMessage(	MessageWithUserID msg)
		{
			var res = false;
			try
			{
				// A message from another of the current user's own devices also counts as "mine",
				// because profiles are compared and not device IDs.
				var mpfMe = GetMasterProfileCurrentUser();
				var mpfOther = GetMasterProfileForDeviceID(msg.UserID);
				if (mpfOther != null && mpfMe != null)
				{
					res = mpfOther.MasterProfileID.EqualsInsensitive(mpfMe.MasterProfileID);
				}
			}
			catch(Exception ex)
			{
				EH.StdLogException(log, ex );
			}
			return res;
		}
		#endregion PVM File Loading
	}

	/// <summary>
	/// Times of the last live offline and online status messages seen from one device. MinValue
	/// means none has been received.
	/// </summary>
	public class OnlineOfflineMessages
	{
		/// <summary>
		/// Set from G.TimeFix.UtcNow, so these compare correctly with the UtcNow-based ages in
		/// CheckRTMsAboutOnlineOffline.
		/// </summary>
		public DateTime RTM_UserStatusOffline = DateTime.MinValue;
		public DateTime RTM_UserStatusOnline = DateTime.MinValue;
	}
}
