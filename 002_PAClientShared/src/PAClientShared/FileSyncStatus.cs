/*
 * Carries the progress of a file sync: the current state, byte and file counts for a progress bar,
 * and which file is downloading now. Assigning SyncState runs FireSyncStateChangedEvent, so
 * listeners hear about every assignment, even one that leaves the value unchanged.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace PAClientShared
{
    [Serializable]
    public class FileSyncStatus
    {
        /// <summary>
        /// Marked non-serialized and JSON-ignored, so subscribers are never written out with the
        /// status and a deserialized copy starts with no listeners.
        /// </summary>
        [NonSerialized, JsonIgnore]
        public EventHandler SyncStateChangedEvent;

        public FileSyncState SyncState
        {
            get
            {
                return this.m_syncState;
            }
            set
            {
                // The field is stored before the event fires, so a handler that reads SyncState
                // sees the new value.
                this.m_syncState = value;
                FireSyncStateChangedEvent();
            }
        }

        #region Restore progress bar so caller doesn't need to interpret enum state

        public long CurrentDownloadFileSize = 0;
        public long PeerBytesTotal = 0;
        public long PeerBytesDownloaded = 0;
        public long PeerFileCountTotal = 0;
        public long PeerFileCountDownloaded = 0;

        #endregion

        #region special cases

        private FileSyncState m_syncState = FileSyncState.FILE_SYNC_STATE_NOT_STARTED;

        public string CurrentDownloadFileName = String.Empty;
        public string CurrentDownloadFmapID = String.Empty;
        /// <summary>
        /// Defaults to the moment the object is built, not to when a download actually begins.
        /// </summary>
        public DateTime CurrentDownloadStartedUtc = DateTime.UtcNow;

        #endregion

        private static IPALog m_log = null;
        private static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger("");
                }

                return m_log;
            }
        }

        /// <summary>
        /// An exception thrown by a subscriber is logged and swallowed, so a failing handler cannot
        /// break the code that set SyncState.
        /// </summary>
        private void FireSyncStateChangedEvent()
        {
            try
            {
                if (SyncStateChangedEvent != null)
                    SyncStateChangedEvent(this, null);
            }
            catch (Exception ex)
            {
                EH.StdLogException(FileSyncStatus.log, ex);
            }
        }

        public override string ToString()
        {
            // File counts are printed raw, or with comma grouping for the downloaded count, while
            // byte totals go through GetFriendly.
            return string.Format(@"File Sync Status {0}
		PeerTotal:{1} PeerDL'd:{2} PeerBytesTotal:{3} PeerBytesDL'd:{4}", 
        this.SyncState.ToString("G"),
        this.PeerFileCountTotal, this.PeerFileCountDownloaded.GetWithCommas(),
        this.PeerBytesTotal.GetFriendly(), this.PeerBytesDownloaded.GetFriendly());
        }
    }
}
