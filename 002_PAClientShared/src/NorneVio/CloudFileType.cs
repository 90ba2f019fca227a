using MessagesPCL;

namespace NorneVio
{
    /// <summary>
    /// Which shared cloud file a SoLockCloudFile works on; it decides the cloud and local names.
    /// 0 is no type and is refused as a programming mistake.
    /// </summary>
    public enum CloudFileType
    {
        [StringValue("CFT_CIRCLE_SETTINGS")]
        CFT_CIRCLE_SETTINGS = 1,

        [StringValue("CFT_CHANNEL_SETTINGS")]
        CFT_CHANNEL_SETTINGS = 2,

        [StringValue("CFT_MASTER_PROFILE")]
        CFT_MASTER_PROFILE = 3,

        [StringValue("CFT_MPF_DISMISSALS")]
        CFT_MPF_DISMISSALS = 4,

        [StringValue("CFT_TEST_FILE")]
        CFT_TEST_FILE = 5
    }
}
