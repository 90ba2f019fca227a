/*
 * Holds a topic's public settings: member master profile IDs, ID, creator, public and deleted
 * flags, type, per-device key strings and a version. Two JSON names keep the older "Channel" keys.
 * A copy constructor, a defaulting constructor and GetBlank give three starting states, and
 * ToString and Describe render the settings for logs.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using MessagesPCL;
using Newtonsoft.Json;
using PAClientShared;

#endregion

namespace PAClientShared
{
    [global::System.Serializable]
    public class TopicPublicSettings
    {
        public List<String> MembersMasterProfileIDs
        {
            get;
            set;
        }

        public String ID
        {
            get;
            set;
        }

        public bool? IsDefaultChannel
        {
            get;
            set;
        }

        public String CreatorID
        {
            get;
            set;
        }

        [JsonProperty("IsPublicChannel")]
        public bool? IsPublicTopic
        {
            get;
            set;
        }

        [JsonProperty("ChannelType")] public int? TopicType{ get;set;}

        public bool? IsDeleted
        {
            get;
            set;
        }

        public Dictionary<string, string> DeviceAESKeys
        {
            get;
            set;
        }

        /// <summary>
        /// must be nullable to make PCL json happy
        /// </summary>
        public int? Version
        {
            get; set;
        }
        #region deep copy
        /// <summary>
        /// Copies the member list into a new list, but DeviceAESKeys refers to the source's
        /// dictionary, so changes to it show in both objects. A source with a null member list
        /// throws.
        /// </summary>
        public TopicPublicSettings(TopicPublicSettings cs)
        {
            MembersMasterProfileIDs = new List<string>(cs.MembersMasterProfileIDs);
            ID = cs.ID;
            IsDefaultChannel = cs.IsDefaultChannel;
            CreatorID = cs.CreatorID;
            IsPublicTopic = cs.IsPublicTopic;
            this.TopicType = cs.TopicType;
            IsDeleted = cs.IsDeleted;
            DeviceAESKeys = cs.DeviceAESKeys;
            Version = cs.Version;
        }
        #endregion


        #region constructors

        /// <summary>
        /// IsPublicTopic is left null here while the other flags get false, and TopicType defaults
        /// to 1.
        /// </summary>
        public TopicPublicSettings()
        {
            //this exists to ensure that deserialization works.

            this.MembersMasterProfileIDs = new List<string>();
            this.ID = "";
            this.IsDefaultChannel = false;
            this.CreatorID = "";
            this.TopicType= 1;
            this.IsDeleted = false;
            this.DeviceAESKeys = new Dictionary<string, string>();
            this.Version = null;
        }
        #endregion

        /// <summary>
        /// The initializer runs after the parameterless constructor, so CreatorID stays empty and
        /// DeviceAESKeys stays an empty dictionary, while Version becomes 0 and the rest become
        /// null.
        /// </summary>
        public static TopicPublicSettings GetBlank()
        {
            return new TopicPublicSettings
            {
                TopicType = null,
                ID = null,
                IsDefaultChannel = null,
                IsPublicTopic = null,
                IsDeleted = null,
                MembersMasterProfileIDs = null,
                Version = 0
            };
        }


        #region overrides
        /// <summary>
        /// Needs a non-null member list for its count; an object from GetBlank has none.
        /// </summary>
        public override string ToString()
        {
            return String.Format("topic=>{0}<= type:{1} (#members {2})",
                ID, this.TopicType, MembersMasterProfileIDs.Count);
        }
        #endregion


        /// <summary>
        /// Writes one line per member under "Members:", then one line per field. Nullable flags
        /// with no value print as empty text, and a null member list throws in the loop.
        /// </summary>
        public List<String> Describe()
        {
            var result = new List<string>();
            result.Add("Members:");
            foreach (String mpfID in MembersMasterProfileIDs)
            {
                result.Add("   ID:" + mpfID);
            }
            result.Add("Channel ID: " + this.ID);
            result.Add("IsDefaultChannel: " + this.IsDefaultChannel.ToString());
            result.Add("IsDeleted: " + this.IsDeleted.ToString());
            result.Add("CreatorID: " + this.CreatorID);
            result.Add("IsPublicTopic: " + IsPublicTopic);
            result.Add("ChannelType: " + this.TopicType);
            result.Add("Version: " + this.Version.ToString());

            return result;
        }
    }
}
