/*
 * Serializable metadata record for a shared file: base revision, deleted flag, description,
 * keywords, lock holder, revision number and last-modified time. The value fields are nullable, so
 * GetBlank can produce a record in which every field is null.
 */
#region

using System;
using System.Collections.Generic;
using Newtonsoft.Json;

#endregion

namespace PAClientShared
{

    [Serializable]
    public class SharedFileDetails
    {
        public String FmapBaseRevisionID
        {
            get;
            set;
        }

        public bool? Deleted
        {
            get;
            set;
        }

        public String Description
        {
            get;
            set;
        }

        public List<string> Keywords
        {
            get;
            set;
        }

        public String LockedByDeviceProfileID
        {
            get;
            set;
        }

        public int? RevisionNumber
        {
            get;
            set;
        }

        public DateTime? DetailsLastModifiedUTC
        {
            get;
            set;
        }

        #region overrides
        public override string ToString()
        {
            // Shows no keywords if Keywords is null, which includes a blank object.
            return string.Format("Description:{0} Deleted:{1} Keywords:{2}",
                this.Description, this.Deleted, string.Join(",", this.Keywords ?? new List<string>()));
        }
        #endregion

        /// <summary>
        /// Sets every field to null explicitly, giving a record with no known values; ToString
        /// still works on it because Keywords is null-checked there.
        /// </summary>
        public static SharedFileDetails GetBlank()
        {
            return new SharedFileDetails()
            {
                FmapBaseRevisionID = null,
                Deleted = null,
                Description = null,
                Keywords = null,
                LockedByDeviceProfileID = null,
                RevisionNumber = null,
                DetailsLastModifiedUTC = null
            };
        }
    }
}
