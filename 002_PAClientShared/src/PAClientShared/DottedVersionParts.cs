using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Number of dot-separated parts in a version string; each value is its count.
    /// </summary>
    public enum DottedVersionParts
    {
        [StringValue("Four")]
        Four = 4
    }
}
