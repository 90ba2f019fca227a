/*
 * Describes a named permission set: an ID, a name, a description and a private list of
 * SecPermission values. GetPermissionsForNamedSet builds a fresh set for one of the well-known
 * sets, filling the list from a literal array on each call. No public member exposes the
 * permission list, so outside code sees only the ID, name and description.
 */
#region

using System;
using System.Collections.Generic;
using MessagesPCL;

#endregion

namespace PAClientShared
{
    [Serializable]
    public class SecurityPermissionSet
    {
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }

        public String PermissionSetID
        {
            get;
            set;
        }

        public String PermissionSetName
        {
            get;
            set;
        }

        public String PermissionSetDescription
        {
            get;
            set;
        }

        /// <summary>
        /// Initialized inline so the AddRange calls in GetPermissionsForNamedSet always have a list
        /// to fill.
        /// </summary>
        private List<SecPermission> PermissionsSetList
        {
            get;
            set;
        } = new List<SecPermission>();

        #region static
        /// <summary>
        /// Switches on the requested well-known set. An unhandled value is logged as an error and
        /// still returns a set whose ID, name and description are null and whose permission list is
        /// empty.
        /// </summary>
        internal static SecurityPermissionSet GetPermissionsForNamedSet(SecurityPermissionSetsWellKnown wellKnownSet)
        {
            SecurityPermissionSet result = new SecurityPermissionSet();
            switch (wellKnownSet)
            {
                case SecurityPermissionSetsWellKnown.SecSet_Contributor:
                    result.PermissionSetID = "BE5B75BD-F29D-4753-B395-89C753B88801";
                    result.PermissionSetName = "Contributor";
                    result.PermissionSetDescription = "Allows viewing and editing of content.";
                    // Contributor covers document editing, deletion and comments, messaging, topic
                    // creation and deletion, members, devices, and permission and settings
                    // management. SecPerm_FullControl is not in the list, so in DemandSecurity
                    // these grants are checked one permission at a time and do not end the scan
                    // early.
                    result.PermissionsSetList.AddRange(new SecPermission[]
                                                       {
                                                           SecPermission.SecPerm_ViewDocument,
                                                           SecPermission.SecPerm_EditDocument,
                                                           SecPermission.SecPerm_DeleteDocuments,
                                                           SecPermission.SecPerm_DocumentSaveAs,
                                                           SecPermission.SecPerm_PrintDocument,
                                                           SecPermission.SecPerm_ViewDocumentComments,
                                                           SecPermission.SecPerm_CreateDocumentComments,
                                                           SecPermission.SecPerm_MessagingCreate,
                                                           SecPermission.SecPerm_MessagingView,
                                                           SecPermission.SecPerm_ManageCircleMembers,
                                                           SecPermission.SecPerm_AddDevice,
                                                           SecPermission.SecPerm_Create_Public_Topic,
                                                           SecPermission.SecPerm_Create_Private_Topic,
                                                           SecPermission.SecPerm_DeleteTopics,
                                                            SecPermission.SecPerm_Manage_Permissions,
                                                            SecPermission.SecPerm_ManageSettings
                                                            
                                                       });
                    break;
                case SecurityPermissionSetsWellKnown.SecSet_Viewer:
                    // Every Viewer permission also appears in the Contributor list, so Viewer is a
                    // strict subset of Contributor.
                    result.PermissionSetID = "B73BAFDB-6D4D-4949-B643-F8164B6B37B6";
                    result.PermissionSetName = "Viewer";
                    result.PermissionSetDescription = "Allows viewing of content.";
                    // Only viewing: documents (with print and save as), document comments and
                    // messages.
                    result.PermissionsSetList.AddRange(new SecPermission[]
                                                       {
                                                           SecPermission.SecPerm_ViewDocument,
                                                           SecPermission.SecPerm_DocumentSaveAs,
                                                           SecPermission.SecPerm_PrintDocument,
                                                           SecPermission.SecPerm_ViewDocumentComments,
                                                           SecPermission.SecPerm_MessagingView
                                                       });
                    break;
                default:
                    EH.StdLog("Programmer error switch stmt is incomplete", log, 70000, null, true, null,
                        ReflectionHelper.PrintNameVal(() => wellKnownSet));
                    break;
            }
            return result;
        }
        #endregion
    }

}
