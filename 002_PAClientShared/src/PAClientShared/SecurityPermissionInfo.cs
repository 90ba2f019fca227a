/*
 * Serializable row that pairs one SecPermission value with its display text and a granted flag, as
 * built by SecurityACE.PopulatePermissionsInfo.
 */
#region

using System;
using MessagesPCL;

#endregion

namespace PAClientShared
{
    [Serializable]
    public class SecurityPermissionInfo
    {
        #region overrides
        public SecPermission SecurityPermissionID
        {
            get;
            set;
        }

        public string SecurityPermission_Display
        {
            get;
            set;
        }


        public bool SecurityPermissionGranted
        {
            get;
            set;
        }
        #endregion
    }
}
