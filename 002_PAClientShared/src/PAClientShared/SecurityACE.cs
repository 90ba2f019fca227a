/*
 * Describes one access control entry: a principal, the permissions granted to it, and a
 * display-oriented list built from those grants. PopulatePermissionsInfo must be called after
 * PermissionsGranted is set, because nothing else keeps t_PermissionsInfo in step with it.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using MessagesPCL;
using Newtonsoft.Json;

#endregion

namespace PAClientShared
{
	[Serializable]
    public class SecurityACE
    {
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }

        #region runtime only

        public String PrincipalID
        {
            get;
            set;
        }

        public String PrincipalType
        {
            get;
            set;
        }
        public String t_PrincipalDisplayName
        {
            get;
            set;
        }

        #endregion
        /// <summary>
        /// Actual permissions in effect for this ACE. Ex: SecPermission.SecPerm_DeleteDocuments, SecPermission.SecPerm_EditDocument
        /// </summary>
        public List<SecPermission> PermissionsGranted
        {
            get;
            set;
        }

        public List<SecurityPermissionInfo> t_PermissionsInfo
        {
            get;
            set;
        }

        /// <summary>
        /// This is GUID-based
        /// </summary>
        public String PermissionSetID
        {
            get; set;
        }

        /// <summary>
        /// Starts with non-null empty strings and lists, so a fresh ACE can be matched and checked
        /// with Contains without null checks.
        /// </summary>
        public SecurityACE()
        {
            this.PrincipalID = String.Empty;

            this.PermissionsGranted = new List<SecPermission>();
            this.t_PermissionsInfo = new List<SecurityPermissionInfo>();
            this.PermissionSetID = String.Empty;
        }

       
        public void PopulatePermissionsInfo()
        {
            // Rebuilt from scratch on each call, so repeated calls do not pile up duplicate
            // entries.
            t_PermissionsInfo = new List<SecurityPermissionInfo>();

            // Adds one entry for every SecPermission value, granted or not. Example: if
            // PermissionsGranted holds only ViewDocument, every entry is marked not granted except
            // that one.
            foreach (SecPermission secPermission in Enum.GetValues(typeof(SecPermission)))
            {
                SecurityPermissionInfo spi = new SecurityPermissionInfo();
                spi.SecurityPermissionID = secPermission;
                spi.SecurityPermission_Display = StringEnum.GetStringValue(secPermission);
                spi.SecurityPermissionGranted = this.PermissionsGranted.Contains(secPermission);
                t_PermissionsInfo.Add(spi);
            }
        }
    }
}
