using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Which read-index table of SysObjectTracker a PVM position belongs to.
    /// </summary>
    public enum PvmTrackerType
    {
        [StringValue("PvmProcessedForNewEvents")]
        PvmProcessedForNewEvents = 1,

        [StringValue("PvmProcessedForLucene")]
        PvmProcessedForLucene = 2
    }
}
