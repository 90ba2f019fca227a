using System;

namespace PAClientShared
{
    /// <summary>
    /// One entry of the search indexer's queue: which files of which circle changed. Only the
    /// paths and the circle make up its identity, so enqueueing the same change again replaces the
    /// earlier entry instead of adding one.
    /// </summary>
    public class PaSearchIndexWorkItem
    {
        public string PvmFilePath = string.Empty;
        public string FmapFilePath = string.Empty;
        public string SharedSettingFilePath = string.Empty;
        public string MasterProfileID = string.Empty;
        public string AppId = string.Empty;
        public DateTime EnqueueTimeUTC = DateTime.MinValue;

        public string GetUniqueIdentifier()
        {
            return string.Format("{0}|{1}|{2}|{3}|{4}", AppId, PvmFilePath, FmapFilePath, SharedSettingFilePath, MasterProfileID);
        }
    }
}
