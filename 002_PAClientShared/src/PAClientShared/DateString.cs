using System;

namespace PAClientShared
{
    /// <summary>
    /// A text with the time it was recorded: a line of the in-memory log, or a saved invitation
    /// code. ToString gives the line as the recent-log text shows it.
    /// </summary>
    [Serializable]
    public class DateString
    {
        public DateTime DatePart { get; set; }
        public string StringPart { get; set; } = string.Empty;

        public override string ToString()
        {
            return string.Format("{0} {1}", DatePart.ToString(Logging.UDP_LOG_TIMESTAMP_FORMAT), StringPart);
        }
    }
}
