using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Kind of a QueuedCloudUpdateJob. Jobs are kept in the client settings, so the values must
    /// not change; QCUJT_Unknown (0) is what a job without a type holds.
    /// </summary>
    public enum QueuedCloudUpdateJobType
    {
        [StringValue("Unknown")]
        QCUJT_Unknown = 0,

        [StringValue("MarkInviteCompleted")]
        QCUJT_MarkInviteCompleted = 1
    }
}
