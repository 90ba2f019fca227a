using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Startup steps posted through ClientShared.OnStartupEvent, numbered in the order they
    /// happen: Bootstrap posts the RSA steps, StartUp the rest.
    /// </summary>
    public enum StartupEvents
    {
        [StringValue("CreatingRSA")]
        CreatingRSA = 1,

        [StringValue("RSAKeysCreated")]
        RSAKeysCreated = 2,

        [StringValue("SettingUpSearchEngine")]
        SettingUpSearchEngine = 3,

        [StringValue("LoadingCircles")]
        LoadingCircles = 4,

        [StringValue("LoadingCirclesComplete")]
        LoadingCirclesComplete = 5
    }
}
