using System;
using System.Collections.Generic;
using System.IO;

namespace PAClientShared
{
    /// <summary>
    /// Treats two file paths as the same key when they differ only in case, in '\' versus '/', or
    /// in a trailing separator.
    /// </summary>
    public class PathComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(Normalize(x), Normalize(y), StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string path)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Normalize(path));
        }

        private static string Normalize(string path)
        {
            return path.MakePathOSFriendly().TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
