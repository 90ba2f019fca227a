using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Whether this device keeps a circle file. Saved as its number in the client settings, so
    /// the values must not change. Indeterminate (0) is what an unset record holds.
    /// </summary>
    public enum FileReplicateBehavior
    {
        [StringValue("Indeterminate")]
        Indeterminate = 0,

        /// <summary>
        /// The default: the file is downloaded only while it is below the always-replicate size
        /// threshold; larger files wait until they are requested.
        /// </summary>
        [StringValue("EnsureAvailableBelowThresholdOnly")]
        EnsureAvailableBelowThresholdOnly = 1,

        [StringValue("EnsureAvailableNowPossiblyGroomLater")]
        EnsureAvailableNowPossiblyGroomLater = 2,

        [StringValue("EnsureNotKeptOnDevice")]
        EnsureNotKeptOnDevice = 3
    }
}
