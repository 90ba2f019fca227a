/*
 * Holds the ACL for one context: the creator's ID, a list of ACEs, and two runtime fields that
 * SecurityCommon stamps with the context ID and type the ACL was resolved for. GetDefaultACL
 * builds the fallback ACL at the top of the lookup chain. GetNewContainer builds the dictionary
 * used to store ACLs by context ID. ToString renders the ACEs for logs.
 */
#region

using System;
using System.Collections.Generic;
using MessagesPCL;
using Newtonsoft.Json;

#endregion

namespace PAClientShared
{
    [Serializable]
    public class SecuritySettingsForContext
    {
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }

        /// <summary>
        /// Non-null defaults let DemandSecurity read CreatorOwnerID and loop over SecurityACEs on a
        /// freshly built ACL.
        /// </summary>
        public SecuritySettingsForContext()
        {
            this.CreatorOwnerID = String.Empty;
            this.SecurityACEs = new List<SecurityACE>();
        }

        public String CreatorOwnerID
        {
            get;
            set;
        }

        public List<SecurityACE> SecurityACEs
        {
            get;
            set;
        }

        /// <summary>
        /// Public fields that are set after lookup. They name the context the object was returned
        /// for, which can differ from the context it is stored under.
        /// </summary>
        public String t_ContextType = String.Empty;
        public String t_ContextID = String.Empty;


        /// <summary>
        /// True only for a non-null list with at least one ACE, so the empty ACL from
        /// GetACLForExactContext gives false.
        /// </summary>
        public bool IsSecurityDefined()
        {
            bool result = false;
            if (this.SecurityACEs != null && this.SecurityACEs.Count > 0)
            {
                result = true;
            }
            return result;
        }

        internal static Dictionary<string, SecuritySettingsForContext> GetNewContainer()
        {
            // Keys compare case-insensitively under current-culture rules, so context IDs that
            // differ only in letter case map to the same ACL.
            return new Dictionary<string, SecuritySettingsForContext>(StringComparer.CurrentCultureIgnoreCase);
        }


        /// <summary>
        /// Each ACE becomes a principal line followed by its permission display strings, each with
        /// a trailing comma. Example: one Everyone ACE granting ViewDocument yields the owner line,
        /// the principal line, and "Permissions: " with ViewDocument's display text and a comma.
        /// With no ACEs, the owner line is discarded and only the "no ACEs" text is returned.
        /// </summary>
        public override string ToString()
        {
            string result = String.Empty;

            try
            {
                result += String.Format("CreatorOwner is {0}\r\n", this.CreatorOwnerID);
                if (this.SecurityACEs != null && this.SecurityACEs.Count > 0)
                {
                    foreach (var ace in this.SecurityACEs)
                    {
                        result += String.Format("ACE *** Principal:{0}\r\n", ace.PrincipalID);
                        result += "    Permissions: ";
                        foreach (var enm in ace.PermissionsGranted)
                        {
                            result += String.Format("{0},", StringEnum.GetStringValue(enm));
                        }
                        result += "\r\n\r\n";
                    }
                }
                else
                {
                    result = "ACE - no ACEs defined";
                }
            }
            catch (Exception ex)
            {
                // On failure, any partial text is replaced by the exception message.
                result = "<exception> " + ex.Message;
                EH.StdLogException(log, ex);
            }
            return result;
        }

        /// <summary>
        /// Owner gets full control. Everyone gets fourteen content and collaboration permissions,
        /// but not FullControl, Manage_Permissions or ManageSettings, so those are met only through
        /// the Owner entry or another ACE.
        /// </summary>
        public static SecuritySettingsForContext GetDefaultACL(String creatorOwnerID)
        {
            SecuritySettingsForContext result = new SecuritySettingsForContext { CreatorOwnerID = creatorOwnerID };
            SecurityACE forOwners = new SecurityACE();
            forOwners.PrincipalID = SecuritySpecialPrincipal.OWNER_ID;
            forOwners.PermissionsGranted = new List<SecPermission> { SecPermission.SecPerm_FullControl };
            forOwners.PermissionSetID = String.Empty;
            forOwners.PrincipalType = "wellknown";
            result.SecurityACEs.Add(forOwners);
            SecurityACE forEveryone = new SecurityACE();
            forEveryone.PrincipalID = SecuritySpecialPrincipal.EVERYONE_ID;
            forEveryone.PermissionsGranted = new List<SecPermission>
                                                 {
                                                     SecPermission.SecPerm_AddDevice,
                                                     SecPermission.SecPerm_CreateDocumentComments,
                                                     SecPermission.SecPerm_Create_Private_Topic,
                                                     SecPermission.SecPerm_Create_Public_Topic,
                                                     SecPermission.SecPerm_DeleteDocuments,
                                                     SecPermission.SecPerm_DeleteTopics,
                                                     SecPermission.SecPerm_DocumentSaveAs,
                                                     SecPermission.SecPerm_EditDocument,
                                                     SecPermission.SecPerm_ManageCircleMembers,
                                                     SecPermission.SecPerm_MessagingCreate,
                                                     SecPermission.SecPerm_MessagingView,
                                                     SecPermission.SecPerm_PrintDocument,
                                                     SecPermission.SecPerm_ViewDocument,
                                                     SecPermission.SecPerm_ViewDocumentComments
                                                 };
            forEveryone.PermissionSetID = String.Empty;
            forEveryone.PrincipalType = "wellknown";
            result.SecurityACEs.Add(forEveryone);

            return result;
        }
    }
}
