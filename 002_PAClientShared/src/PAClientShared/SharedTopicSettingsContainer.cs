/*
 * Declares settings containers that each hold per-file details keyed case-insensitively. The topic
 * container adds a topic ID, serialized under the JSON name "ChannelID", and private settings. The
 * circle container adds channels, groups, invites, a member roster, an ACL and a custom profile
 * schema. GetDefault builds a topic container at the current format revision, and GroomOldInvites
 * prunes circle invites older than 30 days.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace PAClientShared
{
    /// <summary>
    /// Topic Settings package that is synced between devices in a circle, includes tags, file descriptions, etc.
    /// </summary>
    [Serializable]
    public class SharedTopicSettingsContainer : BaseSharedSettings
    {
        #region Member Logger
        private static IPALog log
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

        static IPALog m_log = null;
        /// <summary>
        /// A static field rather than a const; GetDefault copies it into FormatRevision for every
        /// new container.
        /// </summary>
        public static int FORMAT_CURRENT_VERSION = 1;

        /// <summary>
        /// The JSON name differs from the field name, so changing this attribute would stop
        /// existing files from filling TopicID.
        /// </summary>
        [JsonProperty("ChannelID")]
        public string TopicID = String.Empty;
        public TopicPrivateSettings PrivateSettings = new TopicPrivateSettings();

        /// <summary>
        /// Factory method for new objects of this type
        /// </summary>
        /// <param name="topicID"></param>
        /// <returns></returns>
        public static SharedTopicSettingsContainer GetDefault(string topicID)
        {
            // Replaces FileDetails with a fresh dictionary using the same case-insensitive
            // comparer as the field initializer, and builds private settings for the same topic
            // ID.
            return new SharedTopicSettingsContainer()
            {
                TopicID = topicID,
                FormatRevision = FORMAT_CURRENT_VERSION,
                FileDetails = new Dictionary<string, SharedFileDetails>(StringComparer.CurrentCultureIgnoreCase),
                PrivateSettings = TopicPrivateSettings.GetDefault(topicID)
            };
        }
    }

    [Serializable]
    public class BaseSharedSettings : BaseDataFile, IBaseDataFile
    {
        #region Member Logger
        static IPALog m_log = null;
        private static IPALog log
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
        /// Keys are compared case-insensitively under the current culture, so names differing only
        /// in case map to one entry.
        /// </summary>
        public Dictionary<string, SharedFileDetails> FileDetails = new Dictionary<string, SharedFileDetails>(StringComparer.CurrentCultureIgnoreCase);
    }



    /// <summary>
    /// Circle Settings package that is synced between devices in a circle, includes tags, file descriptions, etc.
    /// </summary>
    [Serializable]
    public class SharedCircleSettingsContainer : BaseSharedSettings, ISecurable
    {
        #region Member Logger
        private static IPALog log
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

        static IPALog m_log = null;
        /// <summary>
        /// Channel and group keys are case-insensitive; SecurityACL and the custom schema have no
        /// initializer and start null.
        /// </summary>
        public Dictionary<string, TopicPublicSettings> Channels = new Dictionary<string, TopicPublicSettings>(StringComparer.CurrentCultureIgnoreCase);
        public AppSettings CircleSettings = new AppSettings();
        public Dictionary<string, PaGroupInfo> CirclePaGroups = new Dictionary<string, PaGroupInfo>(StringComparer.CurrentCultureIgnoreCase);
        public List<dtoInvite> InviteRegistry = new List<dtoInvite>();
        public List<MemberJoinStatusEntry> MemberRoster = new List<MemberJoinStatusEntry>();
        public Dictionary<string, SecuritySettingsForContext> SecurityACL { get; set; }
        public UserProfileCustomSchema CircleUserProfileCustomSchema { get; set; }

        /// <summary>
        /// Call this to a) move legacy settings to the ACL and b) make sure every object in the container has an ACL
        /// </summary>
        internal void FixupLegacySettings()
        {
            //no op for now
        }

        internal void GroomOldInvites()
        {
            try
            {
                // Threshold is now (UTC) minus 30 days. Run on day 31, it removes invites created
                // before day 1; one created exactly at the threshold is kept.
                DateTime dateThreshold = DateTime.UtcNow.Subtract(new TimeSpan(30, 00, 00, 00));
                // The matching invites are collected first only to count and log them; RemoveAll
                // then applies the same test.
                var thisThreadsFramesList = (from qry in this.InviteRegistry
                                             where qry.DateCreatedUTC < dateThreshold
                                             select qry).ToList();
                if (thisThreadsFramesList.Count > 0)
                {
                    log.InfoFormat("{0} is removing {1} old invites that predate {2}", new StackFrame().GetMethod().Name, thisThreadsFramesList.Count, dateThreshold.ToLocalTime().ToLongDateString());
                    this.InviteRegistry.RemoveAll(p => p.DateCreatedUTC < dateThreshold);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the registry is left as it was at that point.
                EH.StdLogException(log, ex);
            }
        }
    }

    [Serializable]
    public class MemberJoinStatusEntry
    {
        /// <summary>
        /// Timestamps default to DateTime.MinValue until they are set.
        /// </summary>
        public string MJS_MasterProfileID = String.Empty;
        public MemberJoinStatus MJS_MemberJoinStatus = MemberJoinStatus.Member_Indeterminate;
        public DateTime MJS_DateTimeCreatedUTC = DateTime.MinValue;
        public DateTime MJS_DateTimeModifiedUTC = DateTime.MinValue;
    }
}
