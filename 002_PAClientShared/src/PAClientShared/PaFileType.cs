using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Kind of an incoming file, as PaFileTypeUtil.GetPaFileType finds it from the file name.
    /// </summary>
    public enum PaFileType
    {
        [StringValue("Other")]
        Other = 0,

        [StringValue("MasterProfile")]
        MasterProfile = 1,

        [StringValue("Pvm")]
        Pvm = 2,

        [StringValue("MpfNotifDismissals")]
        MpfNotifDismissals = 3,

        [StringValue("SysFmap")]
        SysFmap = 4
    }
}
