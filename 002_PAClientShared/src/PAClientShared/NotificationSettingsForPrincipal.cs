/*
 * Serializable record that ties one principal ID to a list of device IDs and a dictionary of
 * per-context notification settings. ToString prints only the principal ID.
 */
#region

using System;
using System.Collections.Generic;

#endregion

namespace PAClientShared
{
    [Serializable]
    public class NotificationSettingsForPrincipal
    {
        public Dictionary<string, NotificationSettingsForContext> NotificationSettings { get; set; }
        public List<string> DeviceIDs
        {
            get;
            set;
        }

        public string PrincipalID
        {
            get;
            set;
        }

        #region overrides

        public override string ToString()
        {
            return String.Format("PrincipalID:{0}", PrincipalID);
        }

        #endregion
    }
}
