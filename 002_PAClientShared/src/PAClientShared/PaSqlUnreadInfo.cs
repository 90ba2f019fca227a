/*
 * SQLite row keyed case-insensitively by scope ID, holding a message subtype and a last-read
 * cutoff time that defaults to DateTime.MinValue.
 */
using SQLite;
using System;

namespace PAClientShared
{
    [SQLite.Table("PaSqlUnreadInfo")]
    public class PaSqlUnreadInfo
    {
        [PrimaryKey,Collation("NOCASE")]
        public string ScopeID { get; set; } = string.Empty;

        [Collation("NOCASE")]
        public int ScopeMessageSubType { get; set; } = (int)MessageSubTypes.NoSubType;

        public DateTime LastReadCutoffUTC { get; set; } = DateTime.MinValue;
        
    }
}
