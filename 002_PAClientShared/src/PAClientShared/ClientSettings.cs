using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Client settings saved as JSON, with Save writing a .bak copy beside the file. Public fields
    /// are saved unless marked JsonIgnore.
    /// </summary>
    public class ClientSettings : BasePersistedJson
    {
        public bool IsDevMode = false;
        public bool ShowDismissedNotifications = false;

        //NOTE!!!  IN THE MODEL THIS IS CALLED ASSOCIATED PC NOTIF THRESHOLD
        public const int NumSecondsChatTimeGroupingThreshold = 300; 

        // User Choices
        public bool OnboardingComplete = false;
        /// <summary>
        /// Fields are written to JSON under their C# names, so renaming a field drops its saved
        /// value on the next load. Names like ClientCircleInfo_z4 keep the name that is already on
        /// disk.
        /// </summary>
        public bool PublicKeySaved = false;


        //File Forwarding
        public Dictionary<string, FileReplicationDeviceInfo> FileReplicationBehaviorThisDevice = new Dictionary<string, FileReplicationDeviceInfo>(StringComparer.CurrentCultureIgnoreCase);
        public int FileReplicationThresholdForAlwaysReplicateKB_v2 = 300; 

        public string FormGeometry = string.Empty;
        public string OpenXMLEditorFormGeometry = string.Empty; 
        public string CommentFormGeometry = string.Empty; 


        // Dev, not stored into SQL
        public int PaConfiguredLogLevel = 100000;

        // Other Dev Settings

        public string CloudWebsiteHost_v3 = "cloud-website.example";
        public string CloudServiceBus_v3 = "sb://cloud-servicebus.example"; 
       



        // NEW Settings V3
        public int MAX_NOTIF_AGE_IN_DAYS = 14;
        public DateTime PaSearchLuceneLastIndexedDateUtc = DateTime.MinValue;
        public int PaSearchLuceneOptimizeEveryHours = 48;
        public string DeviceProfileID = string.Empty; 

        public Dictionary<string, string> KeyValuePairs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase); 
        public int ChatPageSize = 50;
        public bool SearchAutoWildcardSimpleSearches = true; 
        public int SecondsBetweenIndexCommit = 15; 

        public string SaveAsMostRecentFolder = String.Empty;
        public int NumSecondsForPeerOffline = 60;

        public List<ClientCircleConfig> ClientCircleInfo_z4 = new List<ClientCircleConfig>();
        public List<DateString> InvitationCodes = new List<DateString>();

        public Dictionary<string, DateTime> LastConsistencyCheck = new Dictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase);

        public List<InviteRequestJob> InviteRequestJobs = new List<InviteRequestJob>();
        public List<QueuedCloudUpdateJob> QueuedCloudUpdates = new List<QueuedCloudUpdateJob>();
        public MasterProfileSettings MostRecentMasterProfileSettings = new MasterProfileSettings();
        public string UDPLogDestination = string.Empty;

        /// <summary>
        /// Kept out of the saved file. This is the name of the mutex that callers take before
        /// changing settings.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] 
        public static string MOD_SETTINGS_MUTEX = "ClientSettingsModMutex";

        public string LastSelectedCircle = String.Empty;

        /// <summary>
        /// The JSON key stays "LastSelectedChannel", so files already saved keep loading into this
        /// field.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("LastSelectedChannel")]
        public Dictionary<string,string> LastSelectedTopic = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

        public string OverrideWorkingFolderForEditView = string.Empty;

        static IPALog log
        {
            get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; }
        }

        static IPALog m_log = null; 


        public ClientSettings()
        {
            JsonFileName = "ClientSettings.json";
            // FendaDorConfig.BaseFolder has to be set before any ClientSettings is built, because
            // the path is fixed here.
            JsonFilePath = Path.Combine(FendaDorConfig.BaseFolder, JsonFileName);
        }

        public bool SendEmailInvitation = true;



        public Dictionary<string,string> InProgressText = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase); 

        public string LastSortCircles = "Alphabetically";
        public string LastSortFiles = "Alphabetically";


        /// <summary>
        /// Saved number of the index format on disk, so it can be compared with the number the code
        /// expects.
        /// </summary>
        public int PaSearchLuceneIndexVersionOnDisk = 1;

        // to see of circle schema has changed so we need to re-index
        // these are the custom entries for subscribing to a peer with
        // a circle just like the database name setting.
        public Dictionary<string, string> CircleSchemaHash = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

        public int LastNonMessageID = -1;
        public string DefaultCustomerCode = "";
        public string DefaultCustomerToken = "";
        public List<TwoStrings> CodesAndTokens = new List<TwoStrings>();


        /// <summary>
        /// Returns the configured log level, or the most verbose one if the marker file is present.
        /// </summary>
        /// <returns>The log level.</returns>
        public int GetLogLevel()
        {
            // 100000 is returned if the check throws. It is the same value as the default for
            // PaConfiguredLogLevel.
            int retLevel = 100000;

            try
            {
                // Easy check to see if we should return a higher
                // log level because the user is really messin' with us.
                if(File.Exists(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "1423F9F1-99BF-43E8-BF3D-9BACD4B584C6")))
                {
                    retLevel = 30000; 
                }
                else
                {
                    retLevel = PaConfiguredLogLevel; 
                }

 
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex); 
             }

            return retLevel; 
        }

        public int EffectiveCircleCount()
        {

            // Counts only circles that are not disabled.
            return ClientCircleInfo_z4.Where(qry => qry.CircleDisabled == false).ToList().Count; 
        }

        internal Dictionary<string, string> GetCircleSchemaHash()
        {

            // Returns null only if taking the mutex or saving throws.
            Dictionary<string, string> newIndexer = null;
            try
            {
                using (new PaMutex(MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_MEDIUM_WAIT))
                {
                    // A JSON null for this key replaces the dictionary made in the constructor, so
                    // an empty one is created and saved. It does not ignore case the way the
                    // default dictionary does.
                    if (FendaDorConfig.Settings.CircleSchemaHash == null)
                    {
                        FendaDorConfig.Settings.CircleSchemaHash = new Dictionary<string, string>();
                        FendaDorConfig.Settings.Save();
                    }

                }

                // Read after the mutex is released, so this is the same shared dictionary, not a
                // copy.
                newIndexer = FendaDorConfig.Settings.CircleSchemaHash;

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex); 
            }

            return newIndexer; 
        }


        /// Something it out of whack, so we are going to wipe out all the remembered last message info 
        /// causing the circles to start over indexing their messages. 
        internal void LuceneIndexResetAllCircleRememberedInfo()
        {
            try
            {
                using (new PaMutex(MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT))
                {
                    foreach (var circleInfo in ClientCircleInfo_z4)
                    {
                        circleInfo.RebuildPaIndex = true; 
                    }

                    log.InfoFormat("{0} is causing {1} circles to start over indexing",
                        new System.Diagnostics.StackFrame().GetMethod().Name, ClientCircleInfo_z4.Count); 
                    Save();
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }

        }
    } //end class


}
