/*
 * SQLite row keyed by PVM path, holding a stored read index and file size.
 */
using SQLite;

namespace PAClientShared
{
    [SQLite.Table("PaSqlPvmInfo")]
    public class PaSqlPvmInfo
    {
        [PrimaryKey]
        public string PvmPath { get; set; } = string.Empty;
        public int PvmReadIndex { get; set; }
        public long PvmFileSize { get; set; }
    }
}
