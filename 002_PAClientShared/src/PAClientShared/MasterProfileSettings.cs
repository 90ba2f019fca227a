/*
 * Defines the persisted user profile record that groups a user's device entries, plus small field
 * holders for devices, file metadata and membership changes. GetMasterProfileSettingsForThisDevice
 * builds the file name with GetMasterProfileFileName and loads the JSON file from the host's
 * system folder if it exists. Otherwise it seeds a new record from the most recent profile
 * settings and the current device, then saves it. In both cases it checks that the current device
 * is listed and pushes the record into the host's peer cache. FillInProfileImageOptimized fills
 * query results through a caller-owned memo dictionary, and PopulateValues flattens the profile
 * into a key/value map.
 */
#define MPF_SUPPORTS_LIST
#define MPF_SUPPORTS_NOTIF_SETTINGS
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Class holds the master item for a UserProfile - including the child objecst of the device profiles which belong under the master
    /// </summary>
    [Serializable]
    public class MasterProfileSettings : BasePersistedJson
    {
        #region Member Logger
        /// <summary>
        /// Logger shared by the class, created on first access through the log property and reused
        /// afterwards.
        /// </summary>
        static IPALog m_log = null;
        static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger(String.Empty);
                }
                return m_log;
            }
        }
        #endregion

        /// <summary>
        /// Keys for the map filled by PopulateValues; that method writes this key, the four builtin
        /// keys below and IS_DEFAULT_PROFILE_IMAGE.
        /// </summary>
        public const string USER_PROFILE_ID = @"MasterProfileID";
        public const string USER_PROFILE_BUILTIN_FULLNAME = @"builtin-fullname";
        public const string USER_PROFILE_BUILTIN_USERNAME = @"builtin-username";
        public const string USER_PROFILE_BUILTIN_EMAIL = @"builtin-email";
        public const string USER_PROFILE_BUILTIN_PHONE = @"builtin-phone";
        public const string USER_PROFILE_IMG_CROPPED = @"UserProfileImgCropped";
        public const string USER_PROFILE_IMAGE = @"UserProfileImage";
        public const string USER_PROFILE_IMAGE_PATH = @"imagePath";
        public const string IS_DEFAULT_PROFILE_IMAGE = @"IsDefaultProfileImage";
        public const string CUSTOM_PROPERTY_SCHEMA = @"CustomPropertySchema";
        public const string USER_PROFILE_DEVICEIDARRAY = @"UserProfileDeviceIdArray";

        /// <summary>
        /// Device entries under this master. The initializer gives an empty list, but GetBlank sets
        /// it to null, so readers must allow for null; ToString checks for it and HasMobileDevice
        /// catches the resulting exception.
        /// </summary>
        public List<DeviceProfileInfo> MasterProfileDeviceProfiles = new List<DeviceProfileInfo>();

        #region Master profile items

        //NOTE: remember to update GetBlank when you add new ones.

        public string MasterProfileID { get; set; }
        public string MasterProfileDisplayName { get; set; }
        public string MasterProfileImageThumbnailBase64 { get; set; }
        public string MasterProfileImageThumbnailBase64_MD5 { get; set; }
        public string MasterProfileUserName { get; set; }
        public string MasterProfileEmail { get; set; }
        public string MasterProfilePhone { get; set; }
        public string MasterProfileLocation { get; set; }

        /// <summary>
        /// Custom values copied into PopulateValues output after the builtin fields; null until
        /// InitExtendedProperties creates it.
        /// </summary>
        public Dictionary<string, string> ExtendedProperties { get; set; }

        /// <summary>
        /// Temp runtime status for whether this master is online
        /// </summary>
        [JsonIgnore]
        public bool Online { get; set; }
        #endregion

        #region Comm Notification Settings

        /// <summary>
        /// Dictionary of contexts and value pairs for notification settings settings - keyed by "Channel" or "User!MasterProfileID"
        /// </summary>
        public Dictionary<string, NotificationSettingsForContext> NotificationSettings { get; set; } // Keyed as [channelId|destId]


        #endregion

        /// <summary>
        /// Builds one "{device}\r\n" line per device entry. If anything throws, the exception is
        /// logged and an empty string is returned.
        /// </summary>
        public override string ToString()
        {
            String devInfo = String.Empty;
            try
            {
                string devList = string.Empty;
                if (MasterProfileDeviceProfiles != null)
                {
                    foreach (DeviceProfileInfo di in MasterProfileDeviceProfiles)
                    {
                        devList += String.Format("{0}\r\n", di);
                    }
                }

                devInfo = String.Format("{0} MasterProfileID:{1} MasterProfileUserName:{2}  DeviceInfo:{3}", this.GetType().Name, MasterProfileID, MasterProfileUserName, devList);
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }

            return devInfo;
        }


        /// <summary>
        /// Return a blank MPF for system use - used when instantiating a blank MPF
        /// </summary>
        /// <returns></returns>
        public static MasterProfileSettings GetBlank()
        {
            // Unlike the plain constructor, the device list is set to null here;
            // ExtendedProperties and NotificationSettings are not set and stay null.
            return new MasterProfileSettings()
            {
                MasterProfileDeviceProfiles = null,
                MasterProfileDisplayName = null,
                MasterProfileEmail = null,
                MasterProfileID = null,
                MasterProfileImageThumbnailBase64 = null,
                MasterProfileImageThumbnailBase64_MD5 = null,
                MasterProfileLocation = null,
                MasterProfilePhone = null,
                MasterProfileUserName = null
            };
        }

        /// <summary>
        /// Example: masterID "abc" gives "SYS.abc.MPF"; the same name is used for both loading and
        /// saving the record.
        /// </summary>
        public static string GetMasterProfileFileName(string masterID)
        {
            return String.Format("{0}.{1}.{2}", "SYS", masterID, "MPF");
        }

        /// <summary>
        /// Returns the master profile settings for this device - this one is used when setting up a new app/device combo
        /// </summary>
        /// <param name="host">Host which is currently running</param>
        /// <param name="masterID">The MasterProfileID that the new settings is to be attached to. </param>
        /// <returns></returns>
        public static MasterProfileSettings GetMasterProfileSettingsForThisDevice(FendaDorHost host, string masterID)
        {
            // Default instance, replaced by the deserialized one when the file is found.
            MasterProfileSettings theMPF = new MasterProfileSettings();

            string profileName = GetMasterProfileFileName(masterID);
            // The empty second argument asks for the system folder with no circle or topic.
            string fullFilePath = Path.Combine(PaConverters.GetSysFolderForCircleOrTopic(host, string.Empty), profileName);
        
            if (File.Exists(fullFilePath))
            {
                // JSON string is read from the existing MPF file
                theMPF = JsonConvert.DeserializeObject<MasterProfileSettings>(File.ReadAllText(fullFilePath));
                // Setting the path and name on the loaded object lets a later Save write back to
                // the same file.
                theMPF.SetJsonFilePath(fullFilePath);
                theMPF.JsonFileName = profileName;
            }
            else
            {
                //an existing settings file could not be found - so instead create and save a new MAster profile settings object

                DevicePlatform dp = DeviceProfileInfo.GetDevicePlatform();

                // Enter the basics (overriding defalts from the new object inits)
                theMPF.MasterProfileID = masterID; // remember that ths IS NOT a guid
                theMPF.MasterProfileDeviceProfiles = new List<DeviceProfileInfo>();

                // New records take their fields from the most recent profile settings. An empty
                // display name falls back to the OS user name on Mac and to "Mobile User" on every
                // other platform.
                theMPF.MasterProfileDisplayName = FendaDorConfig.Settings.MostRecentMasterProfileSettings.MasterProfileDisplayName;
                if (theMPF.MasterProfileDisplayName.IsNullEmpty())
                {
                    if (dp == DevicePlatform.PLATFORM_MAC) // Gets a valid default for macs
                    {
                        theMPF.MasterProfileDisplayName = Environment.UserName;
                    }
                    else
                    {
                        // For mobile devices - this is overridden by the prefs
                        theMPF.MasterProfileDisplayName = "Mobile User";
                    }
                }

                // Same fallback rule for the user name, with "Mobile" as the non-Mac default.
                theMPF.MasterProfileUserName = FendaDorConfig.Settings.MostRecentMasterProfileSettings.MasterProfileUserName;
                if (theMPF.MasterProfileUserName.IsNullEmpty())
                {
                    if (dp == DevicePlatform.PLATFORM_MAC) // Gets a valid default for macs
                    {
                        theMPF.MasterProfileUserName = Environment.UserName;
                    }
                    else
                    {
                        // For mobile devices - this is overridden by the prefs
                        theMPF.MasterProfileUserName = "Mobile";
                    }
                }

                // These fields are copied with no fallback, so they may stay null or empty.
                theMPF.MasterProfileEmail = FendaDorConfig.Settings.MostRecentMasterProfileSettings.MasterProfileEmail;
                theMPF.MasterProfileLocation = FendaDorConfig.Settings.MostRecentMasterProfileSettings.MasterProfileLocation;
                theMPF.MasterProfilePhone = FendaDorConfig.Settings.MostRecentMasterProfileSettings.MasterProfilePhone;
                theMPF.MasterProfileImageThumbnailBase64 = FendaDorConfig.Settings.MostRecentMasterProfileSettings.MasterProfileImageThumbnailBase64;
                theMPF.MasterProfileImageThumbnailBase64_MD5 = FendaDorConfig.Settings.MostRecentMasterProfileSettings.MasterProfileImageThumbnailBase64_MD5;

                // Create the initial DeviceProfile and add the values

                DeviceProfileInfo theInitialDPI = new DeviceProfileInfo();
                // The current device becomes the only entry in the new list, already marked as
                // joined.
                theInitialDPI.DeviceProfileID = FendaDorConfig.DeviceProfileID;
                theInitialDPI.DeviceName = FendaDorConfig.GetDefaultDeviceName();
                theInitialDPI.Platform = DeviceProfileInfo.GetDevicePlatform();
                theInitialDPI.DeviceJoinStatus = MemberJoinStatus.Member_Joined;

                // Add the deviceProfile to the master profile
                theMPF.MasterProfileDeviceProfiles.Add(theInitialDPI);

                // Initialize and save
                theMPF.SetJsonFilePath(fullFilePath);
                theMPF.JsonFileName = profileName;
                // Saved before validation and caching, so the file exists even if the check below
                // logs a problem.
                theMPF.Save();
            }

            // Validate - The current device ID is always supposed to be in the new MPF - panic if it's not.
            {
                // Runs for both loaded and new records and compares device IDs case-insensitively.
                // A loaded file may lack this device; the miss is only logged, with the app ID,
                // device ID and master ID, and the method still caches and returns the record.
                DeviceProfileInfo thisDevice = theMPF.MasterProfileDeviceProfiles.Where(qry => qry.DeviceProfileID.EqualsInsensitive(FendaDorConfig.DeviceProfileID)).FirstOrDefault();
                if (thisDevice == null)
                {
                    EH.StdLog("The current device is missing from the DeviceProfiles list", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => host.AppID), ReflectionHelper.PrintNameVal(() => FendaDorConfig.DeviceProfileID), ReflectionHelper.PrintNameVal(() => masterID));
                }
            }


            // Add to our memory cache and return

            host.PeerCache.UpdateMPF(theMPF);

            return theMPF;
        }

        /// <summary>
        /// Returns true if this MPF has the given deviceID
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public bool HasDeviceID(string deviceID)
        {
            // Case-insensitive match on DeviceProfileID; true when at least one entry matches.
            DeviceProfileInfo thisDevice = MasterProfileDeviceProfiles.Where(qry => qry.DeviceProfileID.EqualsInsensitive(deviceID)).FirstOrDefault();

            return (thisDevice != null);

        }

        #region notification settings

        public NotificationSettingsForContext GetNotificationSettingForContext(string context)
        {
            // Starts from a fresh default so the caller always gets a value. The stored entry is
            // returned only when the dictionary exists and holds the exact context key.
            NotificationSettingsForContext notSetting = NotificationSettingsForContext.GetDefault();
            NotificationSettingsForContext found;
            if (NotificationSettings != null && NotificationSettings.TryGetValue(context, out found))
            {
                notSetting = found;
            }
            return notSetting;
        }

        #endregion

        internal bool HasMobileDevice()
        {
            // Checks this MPF to see if it has a mobile device that has joined
            bool retval = false;
            
            try
            {
                // True only when some iOS or Android entry has Member_Joined status. Any
                // exception, such as a null device list, is logged and false is returned.
                retval = (this.MasterProfileDeviceProfiles.Where(qry => (qry.Platform == DevicePlatform.PLATFORM_IOS || qry.Platform == DevicePlatform.PLATFORM_ANDROID) && qry.DeviceJoinStatus == MemberJoinStatus.Member_Joined)).FirstOrDefault() != null;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return retval;
        }

        /// <summary>
        /// Optimized thumbnail fill-in for queryresults - memoized and designed to be pumped from serial into parallel.
        /// </summary>
        /// <param name="entry"></param>
        public static void FillInProfileImageOptimized(PaQueryResultEntry entry, Dictionary<string, MasterProfileSettings> memoizeProfileImagePath)
        {
            try
            {
                // Three paths. An empty source ID gets the empty image and is not memoized. A memo
                // hit copies the stored image path and user name. A miss looks up the host by app
                // ID: if there is none, the entry gets the default image; otherwise it gets the
                // image path from PaConverters and the user name from the peer cache. After a miss
                // the result is stored in the memo as a bare profile holding only those two
                // values. The memo is keyed by source ID alone, so a second entry with source "m1"
                // reuses the first one's result even if its app ID differs.
                MasterProfileSettings mpf = null;
                // -- get current user or get other
                if (entry.paqre_SourceMPFID.IsNullEmpty())
                {
                    entry.paqre_UIProfileImagePath_transient = WellKnownImages.GetPlatformSpecificThumbnailImageMD5PathForFileName(WellKnownImages.EMPTY_IMAGE);
                }
                else if (memoizeProfileImagePath.TryGetValue(entry.paqre_SourceMPFID, out mpf))
                {
                    entry.paqre_UIProfileImagePath_transient = mpf.MasterProfileImageThumbnailBase64_MD5;
                    entry.paqre_ProfileUserName_transient = mpf.MasterProfileUserName;
                }
                else
                {
                    FendaDorHost phost = PaConverters.GetFendadorHostByID(entry.paqre_AppID);

                    if (phost == null)
                    {
                        entry.paqre_UIProfileImagePath_transient = WellKnownImages.GetPlatformSpecificThumbnailImageMD5PathForFileName(WellKnownImages.DEFAULT_IMAGE);
                    }
                    else
                    {
                        entry.paqre_UIProfileImagePath_transient = PaConverters.GetImageMD5Path(phost, entry.paqre_SourceMPFID);
                        mpf = phost.PeerCache.GetMasterProfileByID(entry.paqre_SourceMPFID);
                        if (mpf != null)
                        {
                            entry.paqre_ProfileUserName_transient = mpf.MasterProfileUserName;
                        }
                    }
                    // The memo stores whatever user name the entry holds at this point, which is
                    // its earlier value if no profile was found.
                    memoizeProfileImagePath[entry.paqre_SourceMPFID] =
                        new MasterProfileSettings()
                        {
                            MasterProfileImageThumbnailBase64_MD5 = entry.paqre_UIProfileImagePath_transient,
                            MasterProfileUserName = entry.paqre_ProfileUserName_transient
                        };
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the entry and leave it partly filled.
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => entry));
            }
        }

        public void PopulateValues(Dictionary<string, object> vals)
        {
            // Writes into the caller's dictionary, replacing any existing values under these keys.
            vals[USER_PROFILE_BUILTIN_FULLNAME] = this.MasterProfileDisplayName;
            vals[USER_PROFILE_BUILTIN_USERNAME] = this.MasterProfileUserName;
            vals[USER_PROFILE_BUILTIN_EMAIL] = this.MasterProfileEmail;
            vals[USER_PROFILE_BUILTIN_PHONE] = this.MasterProfilePhone;
            vals[USER_PROFILE_ID] = this.MasterProfileID;
            // Defaults to true and turns false only when a thumbnail string is present.
            vals[IS_DEFAULT_PROFILE_IMAGE] = true;

            if (this.MasterProfileImageThumbnailBase64.NotNullEmpty())
            {
                vals[IS_DEFAULT_PROFILE_IMAGE] = false;
            }

            // here we do all the custom-value stuff
            if (this.ExtendedProperties != null)
            {
                // Extended properties are copied last, so one that shares a builtin key's name
                // replaces the builtin value.
                foreach (string key in this.ExtendedProperties.Keys)
                {
                    vals[key] = this.ExtendedProperties[key];
                }
            }

        }

        public void InitExtendedProperties()
        {
            // Only creates the dictionary when it is null. A new dictionary compares keys
            // case-insensitively under the current culture; an existing one is kept with whatever
            // comparer it already has.
            if (this.ExtendedProperties == null)
            {
                this.ExtendedProperties = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            }
        }

    }

    [Serializable]
    public class DeviceProfileInfo
    {
        #region Member Logger
        static IPALog m_log = null;
        static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger(String.Empty);
                }
                return m_log;
            }
        }
        #endregion

        /// <summary>
        /// Delegates to the platform handler of the ClientShared singleton, so it needs that
        /// handler to be set up first.
        /// </summary>
        public static DevicePlatform GetDevicePlatform()
        {
            return ClientShared.Instance.PlatformSpecificHandler.GetPlatform();
		}


        public override string ToString()
        {
            return string.Format("{0} DeviceProfileID:{1} DeviceName:{2} Platform:{3} DeviceJoinStatus:{4}", this.GetType().Name, DeviceProfileID, DeviceName, Platform, DeviceJoinStatus);
        }


        /// <summary>
        /// Defaults are an empty ID and name, Windows platform and indeterminate join status;
        /// HasMobileDevice counts an entry only once its platform and status are changed.
        /// </summary>
        public string DeviceProfileID = string.Empty;
        public string DeviceName = string.Empty;
        public DevicePlatform Platform = DevicePlatform.PLATFORM_WINDOWS;
        public MemberJoinStatus DeviceJoinStatus = MemberJoinStatus.Member_Indeterminate;
    }

    /// <summary>
    /// Plain holder with empty-string defaults; Action is left at its enum default.
    /// </summary>
    public class DeviceKeysManage
    {
        public MemberManageAction Action;
        public string TopicID = string.Empty;
        public string DeviceID = string.Empty;
        public string EncryptedDeviceKey = string.Empty;
    }


    /// <summary>
    /// Journalled metadata for files in the system.
    /// </summary>
    [Serializable]
    public class FileMetadata
    {
        /// <summary>
        /// One-line bracketed summary of the ID, file name, keywords and description.
        /// </summary>
        public override string ToString()
        {
            return string.Format(@"[FileMetadata FmapID:{0} FileNameOnly:{1} keywords:{2} description:{3}]", FmapID, FileNameOnly, Keywords, Description);
        }


    // Origininal design...  seriously DEPRICATED from original design
    public string FmapID = string.Empty;

    // Derived
    public string FileFullPath = string.Empty;
    
    // Core
    public string Keywords = string.Empty;
    public string Description = string.Empty;
    
	// system
    public string FileNameOnly = string.Empty;

    public string FileNameWithoutExtension = string.Empty;
    public string KeyForSavedInfo = string.Empty;
    
    };

    /// <summary>
    /// Both lists start null, so the code that builds this object must create them.
    /// </summary>
    public class TopicMemberManage
    {
        public List<string> TopicIDs;
        public List<string> MemberMPFIDs;
        public MemberManageAction Action;
    }

    public class GenericMemberManage
    {
        public List<string> MemberIds;
        /// <summary>
        /// MemberIds starts null; NewStatus defaults to indeterminate.
        /// </summary>
        public MemberJoinStatus NewStatus = MemberJoinStatus.Member_Indeterminate;
    }


    /// <summary>
    /// Pairs a success flag with a reflected method; both start at their defaults (false and null).
    /// </summary>
    internal class MethodAndAuthInfo
    {
        public bool Success;
        public System.Reflection.MethodInfo Method_Info;
    }

}
