/*
 * Tracks the cancellation sources of running downloads under one lock, so CancelAll can signal all
 * of them together.
 */
using System.Collections.Generic;
using System.Threading;

namespace AzureCommsCommon
{
    /// <summary>
    /// Keeps the cancellation sources of running downloads so CancelActiveDownloads can stop them all.
    /// </summary>
    public class DownloadCancelManager
    {
        private List<CancellationTokenSource> m_downloads = new List<CancellationTokenSource>();

        public void RegisterDownload(CancellationTokenSource cts)
        {
            lock (m_downloads)
            {
                m_downloads.Add(cts);
            }
        }

        public void DeregisterDownload(CancellationTokenSource cts)
        {
            lock (m_downloads)
            {
                m_downloads.Remove(cts);
            }
        }

        /// <summary>
        /// Each source is cancelled and the list is emptied; a later DeregisterDownload for one of
        /// them finds nothing and leaves the list as it is.
        /// </summary>
        public void CancelAll()
        {
            lock (m_downloads)
            {
                foreach (CancellationTokenSource cts in m_downloads)
                    cts.Cancel();
                m_downloads.Clear();
            }
        }
    }
}
