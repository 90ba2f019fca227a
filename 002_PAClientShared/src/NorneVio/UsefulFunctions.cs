using System;
using System.IO;

namespace NorneVio
{
    public static class UsefulFunctions
    {
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(LoggingShared.SHARED_LOG_FILE_NAME); } return m_log; } }

        public static void EnsureFolderExists(string folder)
        {
            Paths.EnsureFolderExists(folder);
        }

        /// <summary>
        /// fullPath relative to baseFolder, e.g. "/a/b/c.txt" under "/a" gives "b/c.txt".
        /// </summary>
        public static string GetRelativePath(string fullPath, string baseFolder)
        {
            return Path.GetRelativePath(baseFolder, fullPath);
        }

        public static bool IsGuid(string s)
        {
            Guid parsed;
            return Guid.TryParse(s, out parsed);
        }

        /// <summary>
        /// IDs are kept in lower case; an ID with upper-case letters is logged as a warning.
        /// </summary>
        public static void GuidLowerCaseCheck(string id)
        {
            if (id != null && id != id.ToLowerInvariant())
            {
                log.WarnFormat("{0} ID is not lower case: {1}", EH.MethodName(), id);
            }
        }
    }
}
