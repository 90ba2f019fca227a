/*
 * Numeric log levels, ordered Debug < Info < Warn < Error < None, and their display names.
 */
using System.Diagnostics;
using Newtonsoft;
using Newtonsoft.Json;
using NorneVio;

namespace NorneVio
{
    public class PALogLevel
    {
        public const int None = 100000;
        public const int Debug = 30000;
        public const int Info = 40000;
        public const int Warn = 60000;
        public const int Error = 70000;

        /// <summary>
        /// Maps a level to its name, so 60000 gives "WARN". Any value that is not one of the five
        /// constants gives "DEFAULT".
        /// </summary>
        internal static string LevelToString(int paLogLevel)
        {
            string result = string.Empty;
            switch (paLogLevel)
            {
                case None:
                    result = "NONE";
                    break;
                case Debug:
                    result = "DEBUG";
                    break;
                case Warn:
                    result = "WARN";
                    break;
                case Info:
                    result = "INFO";
                    break;
                case Error:
                    result = "ERROR";
                    break;
                default:
                    result = "DEFAULT";
                    break;
            }
            return result;
        }
    }
}
