/*
 * Holds plain data: two path strings for one upload job, and two flags recording which peer sync
 * stages have finished.
 */
using MessagesPCL;
using Newtonsoft.Json;

namespace PAClientShared
{
    public class UploadFmapJob
    {
        public string FmapFullPath = string.Empty;
        public string TempCopyFmapFullPath = string.Empty;
    }

    internal class PeerSyncStageCompletion
    {
        internal bool SyncStageNonUserAttachments = false;
        internal bool SyncStageUserAttachments = false;
    }

}
