/*
 * Serializable description of a user group: its name, ID and member list. The constructor supplies
 * placeholder values and an empty member list, so ToString can count members on a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PAClientShared
{
    [Serializable]
    public class PaGroupInfo
    {
        public string PaGroupName { get; set; }
        public string PaGroupId { get; set; }
        public List<string> PaGroupMembers { get; set; }

        public PaGroupInfo()
        {
            PaGroupName = "(Unknown)";
            PaGroupId = Guid.Empty.ToString();
            PaGroupMembers = new List<string>();
        }

        public override string ToString()
        {
            return string.Format("user group=>{0}<= ID:{1} (#members {2})", PaGroupName, PaGroupId, PaGroupMembers.Count);
        }
    }
}
