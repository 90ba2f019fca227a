using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Membership state of a circle member or device. It is saved as its number in the shared
    /// settings JSON, so the values must not change. A new entry starts as Member_Indeterminate.
    /// </summary>
    public enum MemberJoinStatus
    {
        [StringValue("Member_Indeterminate")]
        Member_Indeterminate = 0,

        [StringValue("Member_Joined")]
        Member_Joined = 1,

        [StringValue("Member_Removed")]
        Member_Removed = 2
    }
}
