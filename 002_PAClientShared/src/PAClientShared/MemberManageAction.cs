using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// What a member or device-key record asks for. It is saved as its number in JSON messages and
    /// settings, so the values must not change; 0 is no action.
    /// </summary>
    public enum MemberManageAction
    {
        [StringValue("MEMBER_ADD")]
        MEMBER_ADD = 1,

        [StringValue("MEMBER_REMOVE")]
        MEMBER_REMOVE = 2
    }
}
