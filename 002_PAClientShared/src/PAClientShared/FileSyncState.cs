using System;
using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Sync progress of a circle's files. Several states can hold at once (they are set with |=
    /// and cleared with &amp;= ~), so every member is its own bit.
    /// </summary>
    [Flags]
    public enum FileSyncState
    {
        [StringValue("FILE_SYNC_STATE_NOT_STARTED")]
        FILE_SYNC_STATE_NOT_STARTED = 1,

        [StringValue("FILE_SYNC_STATE_SYNC_IN_PROGRESS")]
        FILE_SYNC_STATE_SYNC_IN_PROGRESS = 2,

        [StringValue("FILE_SYNC_STATE_PEER_FMAP_COMPLETE")]
        FILE_SYNC_STATE_PEER_FMAP_COMPLETE = 4,

        [StringValue("FILE_SYNC_STATE_NON_USER_ATTACHMENT_COMPLETE")]
        FILE_SYNC_STATE_NON_USER_ATTACHMENT_COMPLETE = 8,

        [StringValue("FILE_SYNC_STATE_ALL_COMPLETE")]
        FILE_SYNC_STATE_ALL_COMPLETE = 16
    }
}
