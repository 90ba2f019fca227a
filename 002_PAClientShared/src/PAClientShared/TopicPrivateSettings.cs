/*
 * Holds a topic's private settings: name, description, creation time, and a dictionary of ACLs
 * keyed by context ID. ID is excluded from JSON and set in code. GetBlank yields null fields,
 * while GetDefault yields a "<loading>" placeholder with an empty ACL container.
 */
#region

using System;
using System.Collections.Generic;
using Newtonsoft.Json;

#endregion

namespace PAClientShared
{
    [Serializable]
    public class TopicPrivateSettings : ISecurable
    {
        public String Name
        {
            get; set;
        }
        public String Description
        {
            get; set;
        }

        [JsonProperty("ChannelCreateDateUtc")]//server json for this hasn't caught up to the rename yet
        public DateTime TopicCreateDateUtc
        {
            get; set;
        }

        [JsonIgnore]
        public String ID 
        { 
            get; set; 
        } 



        public Dictionary<String, SecuritySettingsForContext> SecurityACL
        {
            get;
            set;
        }

        public static TopicPrivateSettings GetBlank()
        {
            return new TopicPrivateSettings()
            {
                Description = null,
                Name = null,
                ID = null
            };
        }

        /// <summary>
        /// SecurityACL comes from GetNewContainer, so lookups in it ignore key case. GetBlank
        /// leaves that dictionary null.
        /// </summary>
        public static TopicPrivateSettings GetDefault(String chanID)
        {
            return new TopicPrivateSettings()
            {
                Name = "<loading>",
                Description = String.Empty,
                ID = chanID,
                SecurityACL = SecuritySettingsForContext.GetNewContainer()
            } ;
        }

        public override string ToString()
        {
            return String.Format("channel=>{0}<= ({1})", Name, ID);
        }
    }
}
