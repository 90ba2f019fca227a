using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Named permission sets that SecurityPermissionSet.GetPermissionsForNamedSet builds.
    /// </summary>
    public enum SecurityPermissionSetsWellKnown
    {
        [StringValue("Contributor")]
        SecSet_Contributor = 1,

        [StringValue("Viewer")]
        SecSet_Viewer = 2
    }
}
