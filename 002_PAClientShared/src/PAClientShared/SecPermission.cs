using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Permissions an ACE grants. ACLs are saved and shared between devices with these numbers, so
    /// a value must never change or be reused. The StringValue text is what the permission list
    /// shows (SecurityACE.PopulatePermissionsInfo). Values are grouped: 1 full control, 10s
    /// documents, 20s document comments, 30s messaging, 40s membership, 50s topics, 60s
    /// administration.
    /// </summary>
    public enum SecPermission
    {
        [StringValue("Full control")]
        SecPerm_FullControl = 1,

        [StringValue("View documents")]
        SecPerm_ViewDocument = 10,

        [StringValue("Edit documents")]
        SecPerm_EditDocument = 11,

        [StringValue("Delete documents")]
        SecPerm_DeleteDocuments = 12,

        [StringValue("Save documents as")]
        SecPerm_DocumentSaveAs = 13,

        [StringValue("Print documents")]
        SecPerm_PrintDocument = 14,

        [StringValue("View document comments")]
        SecPerm_ViewDocumentComments = 20,

        [StringValue("Create document comments")]
        SecPerm_CreateDocumentComments = 21,

        [StringValue("View messages")]
        SecPerm_MessagingView = 30,

        [StringValue("Create messages")]
        SecPerm_MessagingCreate = 31,

        [StringValue("Manage circle members")]
        SecPerm_ManageCircleMembers = 40,

        [StringValue("Add devices")]
        SecPerm_AddDevice = 41,

        [StringValue("Create public topics")]
        SecPerm_Create_Public_Topic = 50,

        [StringValue("Create private topics")]
        SecPerm_Create_Private_Topic = 51,

        [StringValue("Delete topics")]
        SecPerm_DeleteTopics = 52,

        [StringValue("Manage permissions")]
        SecPerm_Manage_Permissions = 60,

        [StringValue("Manage settings")]
        SecPerm_ManageSettings = 61
    }
}
