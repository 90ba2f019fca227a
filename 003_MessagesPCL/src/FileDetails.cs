/*
 * Describes a file by name, last-write time and size, and protobuf carries only those three;
 * ContentMD5 and ETag are not serialized. Equality ignores the case of the name and compares times
 * only to the whole second, and deserialization rewrites backslashes in names as forward slashes.
 */
using System;

using ProtoBuf;

namespace MessagesPCL
{
	[ProtoContract]
	public class FileDetails
	{
        [ProtoMember(1)]
        public string FileName { get; set; }

        [ProtoMember(2)]
        public long _lastWriteUTC { get; set; }

        public DateTime LastWriteUTC
        {
            get 
            {
                // Drops sub-second parts, so 10:15:30.750 reads back as 10:15:30; the rebuilt
                // DateTime has Kind Unspecified.
                var d = DateTime.FromBinary(_lastWriteUTC);
                var d2 = new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second);
                return d2;
            }
            set
            {
                _lastWriteUTC = value.ToBinary();
            }
        }

        [ProtoMember(3)]
        public Int64 FileSize { get; set; }
        
        public string ContentMD5 = string.Empty;
        public string ETag = string.Empty;

        public FileDetails()
        {
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same three fields Equals compares, with the same case-insensitive
                // name, so equal objects hash alike.
                int h = FileName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(FileName);
                h = h * 31 + LastWriteUTC.GetHashCode();
                h = h * 31 + FileSize.GetHashCode();
                return h;
            }
        }
        public override bool Equals(object obj)
        {
            var other = (FileDetails) obj;
            if (String.Compare(FileName, other.FileName, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            if (this.LastWriteUTC != other.LastWriteUTC)
                return false;
            if (this.FileSize != other.FileSize)
                return false;

            return true;
        }

        [ProtoAfterDeserialization]
        public void Normalize()
        {
            // For example "docs\a.txt" becomes "docs/a.txt".
            this.FileName = FileName.Replace('\\', '/');
        }

        public override string ToString()
        {
            var s = string.Format("{0} ({1})", this.FileName, LastWriteUTC.ToString());
            return s;
        }
    }
}
