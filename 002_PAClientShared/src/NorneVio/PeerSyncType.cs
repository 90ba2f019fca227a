using MessagesPCL;

namespace NorneVio
{
    /// <summary>
    /// The two download passes of a peer sync: system files first, then the user's attachments.
    /// </summary>
    public enum PeerSyncType
    {
        [StringValue("PeerSyncNonUserAttachments")]
        PeerSyncNonUserAttachments = 1,

        [StringValue("PeerSyncUserAttachments")]
        PeerSyncUserAttachments = 2
    }
}
